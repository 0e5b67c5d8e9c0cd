/*
 * Loads incoming XML receipts parsed by RCRuleOperationXmlParseKvit.parse_xml_kvit, covering both
 * receipts on outgoing reports and transport receipts of type DOC_TYPE_TK_KVIT. For each input
 * file, try_run parses it, finds the form tag by OKUD or else through stored files carrying the
 * referenced GUID, and writes the receipt body to the path built from the result mask. It then
 * replaces any s_files row with the same second GUID and inserts the receipt into s_files and
 * s_files_ext. Next it links the receipt to the referenced files and merges its code into their
 * status: for transport receipts into the delivery status, and on bit 512 into the carried
 * documents. Finally it logs events, sends notifications and removes the input when
 * flag_in_files_removed is set, with the processor reset, fed the inputs, asked for one result
 * path per file and closed by end_op.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
 
using Npgsql;

namespace ixvobex
{
    /// <summary>
    /// Rule operation registered under op_name_idx 11, with one file-list input and a file-mask
    /// result. All the processing happens in try_run.
    /// </summary>
    class RCRuleOperationXmlParseKvitOut : RCRuleOperationBase
    {
        public RCRuleOperationXmlParseKvitOut()
        {
            this.op_name_idx = 11;
            this.op_info = "XmlParseKvitOut\r\n - разбор и загрузка входящих квитанций файлов\r\n" +
                "Входные параметры:\r\n" +
                " параметр 1 - список файлов.\r\n" +
                "    Тип:Файловый, список.\r\n" +
                "Результат:\r\n" +
                "    Тип:Файловый, список.\r\n" +
                "  путь назначения. задаётся\r\n  через <RES_NAME>,<RES_EXT>";

            // Index 0 is the only input, and try_run reads it back as the list of receipt files.
            input_params = new RCOpArgDescriptor[1];

            input_params[0] = new RCOpArgDescriptor();
            input_params[0].arg_info = "входной список файлов. (маска)";
            input_params[0].arg_name = "Входной список файлов";
            input_params[0].arg_type = RCOpArgType.OP_ARG_TYPE_FILE;
            input_params[0].is_file_type = true;
            input_params[0].is_list = true;

            // The mask is expanded once per file, using the resource name returned by the parser
            // rather than the input file name.
            result = new RCOpArgDescriptor();
            result.arg_info = "маска файла пути назначения (должна содержать <RES_NAME>.<RES_EXT>) ";
            result.arg_name = "маска файла пути назначения";
            result.arg_type = RCOpArgType.OP_ARG_TYPE_FILE;
            result.is_list = true;

            // Both flags start true. flag_in_files_removed makes try_run delete every processed
            // input. flag_may_block_process turns an empty input list into a failed run with
            // LAST_RULE_RES_NO_NEW_OP.
            this.flag_in_files_removed = true;
            this.flag_may_block_process = true;
        }
        //------------------
        public override bool is_RO_flag_may_block_process()
        {
            // This override only reports false; try_run still reads the flag value set in the
            // constructor.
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
            // The constructor rebuilds the argument descriptors, and copy_base_class_params_from
            // then takes over the configured values from this instance.
            RCRuleOperationXmlParseKvitOut new_obj = new RCRuleOperationXmlParseKvitOut();
            new_obj.copy_base_class_params_from(this);

            return new_obj;
        }
        //------------------
        public override void init_controls(CFormRuleOpEdit op_form)
        {
            // Fills the edit form: caption, base layout, extra-parameter panel, the single input
            // control at position 1 and the result panel.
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
            RCFileRecoverer f_recvr,       // восстановитель адресов файлов для отката
            bool is_background_mode        // фоновый режим работы      
            )
        {
            // 0. Определим режим работы выполнения ===
            // если входной список файлов - Flexyble - то надо ли падать при отсутствии в нём файлов?
            bool work_ok = false;
            // The reset must come before the input list is resolved, because
            // fill_input_runtime_values fills the descriptors that get_rt_values reads right
            // after.
            s_proc.reset_for_new_op();

            // 1. проверим корректность входных данных ============
            s_proc.fill_input_runtime_values(this.input_params, get_op_name(), this.flag_in_files_removed, this.flag_may_block_process, 
                f_recvr, null, null, null);

            string[] in_files = null;  // файлы в которых хранятся результаты

            // in_files receives the expanded list. A null or empty list goes to the branches at
            // the end.
            this.input_params[0].get_rt_values(out in_files);


            // One connection serves all queries. Each reader is read fully and closed before the
            // next command on it.
            PsDb db_con = context.get_db_con();

            if (in_files != null && in_files.Length > 0)
            {

                try
                {
                    work_ok = true;
                    // The success counter is increased once per run that has files, before any
                    // file is handled.
                    context.inc_succ_op_count();

                    context.flush_virtual_events();

                    // 1. Прочитаем входные файлы ==== //
                    for (int i = 0; i < in_files.Length; i++)
                    {
                        // The new file id is drawn before parsing, so files that fail still use up
                        // an id.
                        int new_file_id = (int)db_con.get_seq_and_incr("s_files_file_id_seq");

                        // подготовим перечень выходных параметров
                        string outf_sname = file_utils.get_short_f_name(in_files[i]);
                        string outf_spath = file_utils.get_path(in_files[i]);
                        // current_dt is in UTC and becomes dt_create of the new s_files row.
                        DateTime current_dt = DateTime.UtcNow;


                        // 2. проанализируем файл ---------------- 

                        // ищем квитанцию с одним ин-кодом; если не нашли, то срабатывает флаг ошибки
                        string okud_str = "";        // ОКУД формы, котоаря имеет место в данном файле
                        // doc_type starts as DOC_TYPE_TK_KVIT and the two dates as MinValue. They
                        // are passed by ref, so these values remain unless the parser changes
                        // them, and a doc_event_dttm still at MinValue later means no event time.
                        EDocType doc_type = EDocType.DOC_TYPE_TK_KVIT; // тип файла: отчет, квитанция и.т.д
                        DateTime doc_otch_date = DateTime.MinValue;
                        DateTime doc_event_dttm = DateTime.MinValue;    // Дата и время операции - только для ТКВИТ
                        string doc_req_str = "";
                        string doc_res_name = "";
                        string body_str_long = "";
                        string body_str_short = "";
                        // in_code is treated as a bit set below. Bit 512 decides error handling
                        // for transport receipts and the update of carried documents, and bits 8
                        // and 1 raise the log level for other receipts.
                        uint in_code = 32;      // код обработки загруженного файла
                        string doc_guid = "";
                        string doc_guid2="";
                        string err_short_mess = "";
                        // In the call below, the first five values after the file name are ref and
                        // the rest are out. The primary signature configuration from the form data
                        // is also passed to the parser.
                        string general_err_message="";

                        // разбор исходного xml (для квитанции)
                        work_ok=RCRuleOperationXmlParseKvit.parse_xml_kvit(in_files[i],
                            ref okud_str,
                            ref doc_type,
                            ref doc_otch_date,
                            ref doc_event_dttm,
                            ref doc_req_str,
                            out body_str_long,
                            out body_str_short,
                            out in_code,
                            out doc_guid,
                            out doc_guid2,
                            out err_short_mess,
                            out doc_res_name,
                            context.get_f_data().get_primaty_signa_conf()
                            );

                        // A parse failure is logged as a file error. With file backup enabled, the
                        // file is skipped and work_ok is set back to true. Otherwise the rule end
                        // result is set to error and the loop stops, with work_ok keeping the
                        // parser's false.
                        if (work_ok == false)
                        { 
                            general_err_message=err_short_mess;
                            new REventRuleFileError(f_recvr, context, general_err_message, in_files[i]).log();

                            // если могли переходить на следующий пропускаем его, в противном случае - ошибка выполнения правила   
                            if (context.get_rule_use_file_backup() == true)
                            {
                                work_ok = true;
                                continue;
                            }
                            else
                            {
                                context.set_last_rule_end_res(
                                RCWorkContext.ELastRuleEndRes.LAST_RULE_RES_WAS_ERROR,
                                general_err_message);
                                break;
                            }
                        }

                        // The GUID and request text are escaped once here and reused in every
                        // quoted SQL literal below.
                        string doc_guid_sql = sql_str_escape(doc_guid);
                        string doc_req_sql = sql_str_escape(doc_req_str);

                        RCTagCollection all_tags = context.get_f_data().get_form_tags(false);

                        RCFormTag doc_tag = null;
                        // This list gathers (tag, report date) pairs for the reports this receipt
                        // refers to. Only the GUID lookup fills it, and it later drives the error
                        // notifications for transport receipts.
                        List<Tuple<RCFormTag, DateTime>> report_doc_attached_to_tkvit_tag_with_date = new List<Tuple<RCFormTag, DateTime>>();// сюда будем собирать отчёты к которым привязана данная квитанция

                        int doc_tag_id = -1;                           // id формы отвечающей за файл

                        // A non-empty OKUD selects the tag directly, and an unknown OKUD leaves
                        // doc_tag null and doc_tag_id -1 without stopping the file. Stored files
                        // are searched only when the OKUD is empty and a GUID is present.
                        if (okud_str != "")
                        {
                            doc_tag = all_tags.get_tag_by_okud(okud_str);
                            if (doc_tag != null)
                                doc_tag_id = doc_tag.get_id();
                        }
                        else
                            if (doc_guid != "")       // для ТКВИТ может быть и так
                            {
                                // пробуем найти тэг по номеру документа на который ссылается квитанция
                                NpgsqlDataReader dr = null;

                                // Finds stored files whose own file_guid, or whose transport
                                // file's file_guid, equals the receipt GUID.
                                db_con.do_exec_query(
                                    "select s_files.tag_id, s_files.doc_date "+
                                    " FROM s_files " +
                                    " LEFT JOIN s_files2tr ON s_files.file_id = s_files2tr.file_id " +
                                    " LEFT JOIN s_tr_files ON s_files2tr.tr_file_id  = s_tr_files.tr_file_id " +
                                    " WHERE s_files.file_guid = '" + doc_guid_sql + "' OR    s_tr_files.file_guid = '" + doc_guid_sql + "'" +
                                    " AND s_files.tag_id > -1", out dr);
                                    // Each row overwrites doc_tag_id, doc_tag and doc_otch_date,
                                    // so the last row decides them. Every row with a date and a
                                    // known tag is also added to the pairs list. With rows for
                                    // tags A then B, doc_tag ends as B and the list holds both.
                                    while (dr.Read())
                                    {

                                        doc_tag_id = (int)dr["tag_id"];
                                        doc_tag = all_tags.get_tag_by_id(doc_tag_id);

                                        if (dr["doc_date"] != DBNull.Value)
                                            doc_otch_date = (DateTime)dr["doc_date"];

                                        
                                        if (dr["doc_date"] != DBNull.Value && doc_tag != null)
                                        {
                                            report_doc_attached_to_tkvit_tag_with_date.Add(
                                                new Tuple<RCFormTag, DateTime>(doc_tag, doc_otch_date));
                                        }
                                    }
                                    dr.Close();

                                    // If no known tag was found, the same search is repeated
                                    // against file_guid2. The pairs list keeps whatever the first
                                    // pass added.
                                    if (doc_tag == null)  // не смогли найти - пробуем по GUID2
                                    {
                                        db_con.do_exec_query(
                                            "select s_files.tag_id,  s_files.doc_date "+
                                            " FROM s_files " +
                                            " LEFT JOIN s_files2tr ON s_files.file_id = s_files2tr.file_id " +
                                            " LEFT JOIN s_tr_files ON s_files2tr.tr_file_id  = s_tr_files.tr_file_id " +
                                            " WHERE s_files.file_guid2 = '" + doc_guid_sql + "' OR    s_tr_files.file_guid = '" + doc_guid_sql + "'" +
                                            " AND s_files.tag_id > -1", out dr);
                                        while (dr.Read())
                                        {

                                            doc_tag_id = (int)dr["tag_id"];
                                            doc_tag = all_tags.get_tag_by_id(doc_tag_id);

                                            if (dr["doc_date"] != DBNull.Value)
                                                doc_otch_date = (DateTime)dr["doc_date"];


                                            if (dr["doc_date"] != DBNull.Value && doc_tag != null)
                                            {
                                                report_doc_attached_to_tkvit_tag_with_date.Add(
                                                    new Tuple<RCFormTag, DateTime>(doc_tag, doc_otch_date));
                                            }
                                        }
                                        dr.Close();
                                    }

                            }

                        //-------------------
                        RCRuntimeStore rt_store = new RCRuntimeStore(doc_res_name, doc_tag);
                        // The runtime store takes the parser's resource name and the tag, which
                        // may be null. The report date set on it may still be MinValue if neither
                        // the parser nor the lookup supplied one.
                        rt_store.set_doc_otch_date(doc_otch_date);

                        string[] out_files = null;    // файлы которыми мы пользуемся в этой операции

                        s_proc.fill_res_value(this.result, RCStrProcessor.EnStrProcType.STR_PROC_TYPE_N_ON_X, 1, 
                                              rt_store, false);

                        result.get_rt_values(out out_files);
                        // Exactly one path must come back, or the run stops through the catch
                        // below. That path then receives body_str_long in the system default
                        // encoding, replacing any existing file; the input file itself is not
                        // copied.
                        if (out_files.Length != 1)
                        {
                            throw new SystemException("Внутрення ошибка выполнения правила");
                        }


                        // подготовим перечень выходных параметров
                        System.IO.File.WriteAllText(out_files[0],body_str_long,
                            System.Text.Encoding.Default);

                        // 3. Внесём соотвествующую инфу в БД РЕКС-а
                        // сначала в s_files - убираем дубли по GUID
                        db_con.do_command_query("DELETE FROM s_files WHERE file_guid = "+sql_utils.StrOrNull(doc_guid2),true,true);

                        // теперь вставляем новую запись о приходе квитанции в БД
                        string query = "INSERT INTO s_files(" +
                            "file_id, dt_create, " +
                            "f_short_name, f_path, doc_date, str_doc_req," +
                            "doc_internal_type," +
                            "tag_id, str_proc_res, proc_status, " +
                            "s_rule_id, s_rule_str_name, io_type, file_guid) VALUES (" +
                            new_file_id.ToString() + "," + sql_utils.DateTime_ToSqlDateTimeStr(current_dt,true) + ",:param01,:param02," +
                            sql_utils.DateTime_ToSqlDateTimeStr(doc_otch_date,true) + ",'" + doc_req_sql + "', " +
                            ((int)doc_type).ToString() + "," +
                            doc_tag_id.ToString()+ ",NULL," + in_code.ToString() + "," +
                            context.get_curr_rule_id().ToString() + ",:param03," +
                            ((int)EDocIOType.DOC_IN).ToString() + ","+sql_utils.StrOrNull(doc_guid2)+")";

                        // Just before this insert, s_files rows whose file_guid equals doc_guid2
                        // are deleted, so a receipt that arrives again replaces its earlier row;
                        // the new row stores doc_guid2 as its file_guid. Short name, path and rule
                        // name are bound as :param01–:param03.
                        db_con.do_command_query_par(query,
                            new string[] { outf_sname, outf_spath, context.get_curr_rule_name() }, true, true);
                        
                        // добавим текст файла в таблицу внешней информации
                        if (doc_type != EDocType.DOC_TYPE_TK_KVIT)
                        {
                            // Non-transport receipts also store the input file's bytes as a large
                            // object referenced by file_data. This must happen before the input is
                            // deleted at the end of the iteration.
                            uint oid = db_con.load_file_to_oid(in_files[i]);   // добавим к записи РЕКС-а соответствующие поля
                            query = "INSERT INTO s_files_ext(file_id, body_long, body_short,file_data) VALUES (" +
                                new_file_id.ToString() + ", :param01, :param02, " + oid.ToString() + " )";
                            db_con.do_command_query_par(query, new string[] { body_str_long, body_str_short }, true, true);
                        }
                        else        // для ТКВИТ - только текст файла
                        {
                            // Transport receipts keep only the long and short body text.
                            query = "INSERT INTO s_files_ext(file_id, body_long, body_short) VALUES (" +
                            new_file_id.ToString() + ", :param01, :param02 )";
                            db_con.do_command_query_par(query, new string[] { body_str_long, body_str_short }, true, true);
                        }


                        // связанные файлы tag_id или сам s_files.tag_id или коммерческих мест, или
                        // s_tr_files.tr_file_id или s_tr_files.tr_file_id2

                        NpgsqlDataReader dr_l = null;

                        // Referenced records are found by doc_guid: transport receipts search
                        // s_tr_files for tr_file_id, other receipts search s_files for file_id.
                        // All ids are read and the reader is closed before any further command.
                        if (doc_type == EDocType.DOC_TYPE_TK_KVIT)
                        {
                            db_con.do_exec_query(
                            "SELECT tr_file_id   FROM s_tr_files WHERE  file_guid = '" + doc_guid_sql + "'", out dr_l);
                        }
                        else
                        {
                            db_con.do_exec_query(
                            "SELECT file_id   FROM s_files WHERE  file_guid = '" + doc_guid_sql + "'", out dr_l);
                        }

                        // Doc-FileGUID-2 : если запрос по GUIDу базового документа неуспешен, попытаемя по GUIDу2 его найти
                        List<int> file_ids_list = new List<int>();

                        while (dr_l.Read())     // читаем результат запроса с данными файлов    
                        {
                            if (doc_type == EDocType.DOC_TYPE_TK_KVIT)
                            {
                                file_ids_list.Add((int)dr_l["tr_file_id"]);
                            }
                            else
                            {
                                file_ids_list.Add((int)dr_l["file_id"]);
                            }
                        }
                        dr_l.Close();

                        // Non-transport receipts that matched nothing by file_guid are searched
                        // again by file_guid2.
                        if (doc_type != EDocType.DOC_TYPE_TK_KVIT && file_ids_list.Count == 0)
                        {
                            db_con.do_exec_query(
                                "SELECT file_id   FROM s_files WHERE  file_guid2 = '" + doc_guid_sql + "'", out dr_l);
                            
                            while (dr_l.Read())     // читаем результат запроса с данными файлов    
                            {
                                if (doc_type == EDocType.DOC_TYPE_TK_KVIT)
                                {
                                    file_ids_list.Add((int)dr_l["tr_file_id"]);
                                }
                                else
                                {
                                    file_ids_list.Add((int)dr_l["file_id"]);
                                }
                            }
                            dr_l.Close();
                        }


                        // Each referenced id is handled according to the receipt type. An empty
                        // list leaves the receipt unlinked and every status unchanged.
                        for (int j = 0; j < file_ids_list.Count; j++ )
                        {
                            int out_file_id=file_ids_list[j];
                                    // для ТКВИТ - отдельная ссылка
                                    if (doc_type == EDocType.DOC_TYPE_TK_KVIT)
                                    {
                                        // устанавливаем статус транспортного файла - важно !!
                                        ERexDelivStatus deliv_status=ERexDelivStatus.DOC_REX_DLV_OK;
                                        // A TKVIT receipt marks the transport file as failed
                                        // when in_code has bit 512 set, the same bit that the
                                        // base-document update below tests.
                                        if ((in_code & 512) != 0)
                                        {
                                            deliv_status=ERexDelivStatus.DOC_REX_DLV_ERROR;
                                        }
                                        else
                                        {
                                            deliv_status=ERexDelivStatus.DOC_REX_DLV_OK;                                            
                                        }
                                        // utc_evd_t stays MinValue when the parser gave no event
                                        // time; otherwise the event time is converted to UTC
                                        // before it is written as evt_time.
                                        DateTime utc_evd_t = DateTime.MinValue;
                                        if (doc_event_dttm != DateTime.MinValue)
                                        {
                                            utc_evd_t = doc_event_dttm.ToUniversalTime();
                                        }
                                            
                                        // Delivery status and event time are written to the
                                        // referenced transport file row.
                                        db_con.do_command_query("UPDATE s_tr_files SET deliv_status = " + ((int)deliv_status).ToString()+",evt_time=  "
                                            +sql_utils.DateTime_ToSqlDateTimeStr(utc_evd_t,true)
                                            + " WHERE tr_file_id = " + out_file_id.ToString(), true, true);

                                        
                                        // The documents carried by this transport file are listed
                                        // from s_files2tr. Their ids are read as long, and the
                                        // reader is closed before the variable is reused inside
                                        // the loop.
                                        string q_fileid="SELECT file_id FROM s_files2tr WHERE tr_file_id="+out_file_id.ToString();

                                        NpgsqlDataReader dr_fileids = null;
                                        db_con.do_exec_query(q_fileid,out dr_fileids,true,true);
                                        List<long> file_ids = new List<long>();
                                        while (dr_fileids.Read())
                                        {
                                            file_ids.Add((long)(dr_fileids["file_id"]));
                                        }
                                        dr_fileids.Close();

                                        // Each carried document becomes the parent of the receipt
                                        // in s_files_inout, and the delete-then-insert keeps one
                                        // row per pair.
                                        for (int k = 0; k < file_ids.Count;k++ )
                                        {
                                            // устанавливаем отношения предок-потомок между базовым файлом и квитанцией
                                            db_con.do_command_query("DELETE FROM s_files_inout WHERE file_id_in = " + new_file_id.ToString()
                                                + " AND file_id_out = " + file_ids[k].ToString(), true, true);

                                            db_con.do_command_query("INSERT INTO s_files_inout(file_id_out, file_id_in) VALUES (" +              // т.к. квитанция - входящий транспортник.документ
                                                file_ids[k].ToString() + "," + new_file_id.ToString() + ")", true, true);

                                            // если получена ошибка (бит 512) на КВИТАНЦ0ИЮ - то нужно выставить бит ошибка ещё и на базовый документ 
                                            if ((in_code & 512) != 0)
                                            {
                                                // Only when bit 512 is set is the code ORed into the
                                                // document's proc_status: status 4 with in_code 544
                                                // becomes 548. A missing row only closes the reader.
                                                db_con.do_exec_query("SELECT proc_status FROM s_files WHERE file_id =" + file_ids[k].ToString(), out dr_fileids, true, true);
                                                if (dr_fileids.Read())
                                                {
                                                    uint base_doc_status = (uint)(int)dr_fileids["proc_status"];
                                                    base_doc_status |= in_code;
                                                    dr_fileids.Close();

                                                    db_con.do_command_query("UPDATE s_files SET proc_status = " + base_doc_status.ToString() +
                                                        " WHERE file_id = " + file_ids[k].ToString(), true, true);
                                                }
                                                else dr_fileids.Close();
                                            }
                                        }
                                    }
                                    else
                                    {
                                        // Other receipts link directly to the referenced s_files
                                        // row, again deleting any existing pair first.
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
                                        db_con.do_exec_query("SELECT proc_status FROM s_files WHERE file_id =" + out_file_id.ToString(), out dr_l, true, true);

                                        // Here the code is always ORed into the referenced file's
                                        // status, and ORing the same code twice leaves the status
                                        // unchanged. A missing row only closes the reader.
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
                        }

                        // 3. Сгенерируем событие
                        REventOp my_event = new REventOp(context, this, REventOp.EOpEvenType.Op1on1);
                        
                        // The operation event records the loop index as the step number, together
                        // with the form tag and the output path.
                        my_event.set_step_num(i);
                        my_event.set_tag_form_id(doc_tag_id);
                        my_event.set_out_fname(out_files[0]);
                        my_event.log();

                        string ev_des="";
                         // Events log at INFO unless the code bits below raise the level to WARN.
                         ELogLevel ll_level=ELogLevel.UA_LOG_INFO;
                        if (doc_type == EDocType.DOC_TYPE_TK_KVIT)
                        {
                            // Transport receipts are described by their request text and by the
                            // status text of in_code with the short body; bit 512 raises the level
                            // to WARN.
                            ev_des="Получен ТКВИТ "+doc_req_str+", результат: "+CEDocProcStatus.get_str_long_val(in_code,body_str_short);
                            if ((in_code & 512) > 0)
                                ll_level=ELogLevel.UA_LOG_WARN;

                        }
                        else
                        {
                            // Other receipts give the report date and, when a tag was found, its
                            // quoted name; bit 8 or bit 1 raises the level to WARN.
                            string tag_name = "";
                            if (doc_tag != null) tag_name = "\"" + doc_tag.get_name() + "\"";
                            ev_des="Получена квитанция "+doc_req_str+" на исх.документ с отчетной датой "+
                            doc_otch_date.Date.ToShortDateString();
                            if(tag_name!="") ev_des=ev_des+" и формой "+tag_name;
                            ev_des=ev_des+", результат: "+CEDocProcStatus.get_str_long_val(in_code,body_str_short);
                            if ((in_code & 8) > 0 || ((in_code & 1) > 0))
                                ll_level=ELogLevel.UA_LOG_WARN;
                        }

                        string ev_body_text=ev_des+"\r\n";
                        ev_body_text+="Полный текст квитанции:\r\n";
                        ev_body_text+=body_str_long;

                        // The context event carries the chosen level, the description, and the
                        // full receipt body as its text.
                        REventContext ev = new REventContext(context, ll_level,
                                                             ev_des,
                                                             ev_body_text);
                        ev.set_tag_form_id(doc_tag_id);
                        ev.log();

                // Non-transport receipts with a known tag notify the IES1 or IES2 notifiers of
                // that tag, with doc_req_str as the header. Other doc types leave notify_type at
                // NO_VALUE and send nothing.
                if (doc_type != EDocType.DOC_TYPE_TK_KVIT && doc_tag != null)
                        {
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

                            frd.get_active_notificators(out notif_ies, notify_type, doc_tag);

                            for (int k = 0; k < notif_ies.Count; k++)
                            {
                                if (notify_type == RCNotifyType.NOTIFY_TYPE_ERR_IES1)
                                {
                                    (notif_ies[k] as RCNotifyErrIES1).try_send_notify(
                                            context, doc_tag, noter_config,
                                            doc_req_str, doc_otch_date,in_code,body_str_long,body_str_short);
                                }
                                if (notify_type == RCNotifyType.NOTIFY_TYPE_ERR_IES2)
                                {
                                    (notif_ies[k] as RCNotifyErrIES2).try_send_notify(
                                            context, doc_tag, noter_config,
                                            doc_req_str, doc_otch_date, in_code, body_str_long, body_str_short);
                                }
                            }
                        }
                        else if (doc_type == EDocType.DOC_TYPE_TK_KVIT && 
                                 ((in_code & 512) > 0 )  )      // квитанция на ТКВ с ошибкой - надо отправлять данные во  все предполагаемые привязываемые тэги
                        {
                            // Transport receipts with bit 512 set notify the IES1 notifiers of
                            // every collected (tag, date) pair, each with its own report date. The
                            // pairs come only from the GUID lookup, so nothing is sent when the
                            // OKUD was set, and a tag collected twice is notified twice.
                            RCSmtpNoterConfig noter_config = new RCLocalDbConfig(db_con).get_current_smtp_noter_config();
                            RCfData frd=context.get_f_data();

                            for (int k = 0; k < report_doc_attached_to_tkvit_tag_with_date.Count; k++)
                            {
                                List<RCNotify> notif_ies=null;
                                // обязательно нужны ИЭС1 обработчики !!!
                                frd.get_active_notificators(out notif_ies, RCNotifyType.NOTIFY_TYPE_ERR_IES1, 
                                        report_doc_attached_to_tkvit_tag_with_date[k].Item1);

                                for (int kf = 0; kf < notif_ies.Count; kf++)
                                {
                                    (notif_ies[kf] as RCNotifyErrIES1).try_send_notify(
                                            context, report_doc_attached_to_tkvit_tag_with_date[k].Item1, noter_config,
                                            doc_req_str, report_doc_attached_to_tkvit_tag_with_date[k].Item2,
                                            in_code, body_str_long, body_str_short);
                                }


                            }

                        }



                        // если удаляем исходный файл - то не забываем изменить его состояние в state_id
                        // для объекта 1 и 7
                            db_con.get_seq_and_incr("files_state_seq");  // пока игнорирую

                        // The input is removed whenever flag_in_files_removed is set, through the
                        // recoverer's make_safe_delete in backup mode or File.Delete otherwise. A
                        // deletion event tagged with the form is then logged.
                        if (flag_in_files_removed == true)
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

                        // The output path is added to the processor's result statistics once per
                        // fully processed file.
                        s_proc.add_result_stat(out_files[0]);
                    }
                }
                catch (SystemException ex)
                {
                    // Any SystemException from the loop ends the run with work_ok false, for
                    // example a file write, a query or the result-count check. Its message becomes
                    // both the recoverer's reason text and the rule end message.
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
            // Doubles single quotes for use inside a quoted SQL literal, and turns null into an
            // empty string; a'b becomes a''b.
            return s == null ? "" : s.Replace("'", "''");
        }

    }
};
