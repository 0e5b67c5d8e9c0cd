/*
 * Takes incoming receipt files from a file list, parses each one, files it as a new s_files
 * record, links it to the outgoing documents it answers, and raises log events and notifications.
 * check_after_select runs when the operation is chosen and makes sure two incoming rules exist in
 * tr_rules; try_run later passes those same two rule names to CbP5DirEnumerator. try_run fills the
 * input list through RCStrProcessor and then handles each file in turn. A .sig file is only
 * deleted. Any other file is parsed as an XML receipt, gets its form tag from an OKUD code or from
 * the answered document's GUID, and has the result mask expanded to one destination path. It is
 * copied there, written to s_files, s_files_ext and s_files_inout, and its status is ORed into
 * each linked document. try_run opens with reset_for_new_op and closes with end_op on the
 * RCStrProcessor, and deletes each input file only after its database writes.
 */
using System;
using System.Collections.Generic;
using System.IO;

using Npgsql;
using System.Text;

namespace ixvobex
{
    /// <summary>
    /// Keeps one input descriptor and one result descriptor in the base-class fields input_params
    /// and result, which try_run reads back as runtime value lists.
    /// </summary>
    class RCRuleOperationMPSODeltaIn : RCRuleOperationBase
    {
        /// <summary>
        /// Copied into the base field op_name_idx by the constructor.
        /// </summary>
        public const int OP_NAME_INDEX = 36;
        public RCRuleOperationMPSODeltaIn()
        {
            op_name_idx = OP_NAME_INDEX;
            op_info =
            "RCRuleOperationMPSODeltaIn\r\n" +
            " - разбор и загрузка входящих квитанций файлов\r\n" +

            "Входные параметры:\r\n" +
            " параметр 1 - папка, куда можно выгружать принятые квитанции (ИЭС1,ИЭС2).\r\n" +
        "    Тип:Файловый, список.\r\n" +

            "Результат:\r\n" +
            "    Тип:Файловый, список.\r\n"+
            "  путь назначения. задаётся\r\n" +
            "  через <RES_NAME>,<RES_EXT>"


            ;


            // Exactly one input argument, a file list given as a mask; try_run takes its runtime
            // values as the files to process, and init_controls binds it to input control position
            // 1.
            input_params = new RCOpArgDescriptor[1];
            input_params[0] = new RCOpArgDescriptor();
            input_params[0].arg_info = "входной список файлов. (маска)";
            input_params[0].arg_name = "Входной список файлов";
            input_params[0].arg_type = RCOpArgType.OP_ARG_TYPE_FILE;
            input_params[0].is_file_type = true;

            input_params[0].is_list = true;


            // The result is a file mask; try_run expands it once per receipt with the stripped
            // short name and the form tag, and requires exactly one path back.
            result = new RCOpArgDescriptor();
            result.arg_info = "маска файла пути назначения (должна содержать <RES_NAME>.<RES_EXT>) ";
            result.arg_name = "маска файла пути назначения";
            result.arg_type = RCOpArgType.OP_ARG_TYPE_FILE;
            result.is_list = true;

           

            // Both flags start true. try_run deletes each handled input file while
            // flag_in_files_removed is set, and on an empty input list returns false with
            // LAST_RULE_RES_NO_NEW_OP while flag_may_block_process is set.
            flag_in_files_removed = true;
            flag_may_block_process = true;
        }
        /// <summary>
        /// These overrides report false whatever the two flag fields hold; try_run tests the fields
        /// themselves, not these methods.
        /// </summary>
        public override bool is_RO_flag_may_block_process() { return false; }
        public override bool is_RO_flag_in_files_removed() { return false; }
        /// <summary>
        /// The constructor runs first and sets the default descriptors and flags, then
        /// copy_base_class_params_from overwrites them with this operation's base-class parameters.
        /// </summary>
        public override RCRuleOperationBase create_copy()
        {
            RCRuleOperationMPSODeltaIn new_op = new RCRuleOperationMPSODeltaIn();
            new_op.copy_base_class_params_from(this);
            return new_op;
        }

        /// <summary>
        /// Builds the edit form in order: caption for this position, base geometry with 0,
        /// extra-params panel, the single input control at position 1, then the result panel.
        /// </summary>
        public override void init_controls(CFormRuleOpEdit op_form)
        {

            op_form.Text = get_sdt_form_capture(op_form.op_n_pos);
            op_form.init_base_geometry(0);
            op_form.fill_extra_params_panel();
            op_form.fill_input_agr_ctrl(input_params[0], 1, false, false, false);
            op_form.fill_result_panel(result);

        }

        /// <summary>
        /// Makes sure two incoming tr_rules rows (io_type 0) exist under the names try_run hands to
        /// CbP5DirEnumerator, and inserts each missing one with priority 1 and active true. It
        /// reports only through err_msg: an empty string means both rules exist or were created.
        /// The two blocks run in order, so a node-lookup error in the first returns before the
        /// second is checked.
        /// </summary>
        public void check_and_update_in_rules_for_delta_in_310(PsDb db_conn,out string err_msg)
        {
            err_msg = "";
            try
            {
                NpgsqlDataReader data_reader = null;
                data_reader = null;
                int existsId = -1;
                // Looks the rule up by name and io_type; only the first row's id is read, so
                // duplicate rows are not an error.
                db_conn.do_exec_query("SELECT \"id\" FROM tr_rules WHERE name = 'Дельта_кл_входящие' AND io_type=0 ", out data_reader, true);
                if (data_reader.Read())
                {
                    existsId = (int)data_reader["id"];
                }
                data_reader.Close();
                // existsId stays -1 only when no row matched, and that is the only case that
                // creates the rule.
                if (existsId < 0)
                {
                    // The new id is taken from tr_rules_id_seq before the node lookup, which may
                    // still abort the insert.
                    long nodeId = db_conn.get_seq_and_incr("tr_rules_id_seq", true);

                    string par2 = "";
                    string par3 = "";

                    string nodeIdEsod = "";

                    RCLocalDbConfig localConfig = new RCLocalDbConfig(db_conn);
                    lkcb_workflow.RCP5AccMapConfig accMapConfig = localConfig.get_current_p5_acc_map_config();
                    bool was_error = false;
                    bool was_warn = false;

                    // Resolves the transport node for the incoming client delta type; only
                    // was_error is checked, so a warning still lets the rule be created.
                    nodeIdEsod = accMapConfig.get_node_id_for_otch_type(db_conn, (uint)lkcb_workflow.EDocP5TranType.P5_TRAN_DELTA_KLIKO_IN, out was_warn, out was_error, false);

                    if ( was_error )
                    {
                        err_msg = "В ВПБР клиенте не настроены учетные записи для работы с порталом ЕПВВ!";

                        return;
                    }


                    // Fills action_param and filter_param for the new rule from the
                    // semicolon-separated task list.
                    lkcb_workflow.RCP5TranInterHelper.get_in_rule_parameters("Zadacha_159;Zadacha_156", out par2, out par3);

                    // The node id and both parameter strings are bound to :param01 to :param03 in
                    // array order; the numeric id is written into the SQL text.
                    db_conn.do_command_query_par("INSERT INTO public.tr_rules(id, tr_node_id,  action_param, pr,  active,name,filter_param,io_type) " +
                     "VALUES(" + nodeId.ToString() + ", :param01, :param02, 1, true, 'Дельта_кл_входящие', :param03,0 )",
                     new string[] { nodeIdEsod, par2, par3}, true, true);


                }


                // Reset so the second lookup does not carry over the first rule's id.
                existsId = -1;
                db_conn.do_exec_query("SELECT \"id\" FROM tr_rules WHERE name = 'Дельта_ф310_входящие' AND io_type=0 ", out data_reader, true);
                if (data_reader.Read())
                {
                    existsId = (int)data_reader["id"];
                }
                data_reader.Close();
                if (existsId < 0)
                {
                    long nodeId = db_conn.get_seq_and_incr("tr_rules_id_seq", true);

                    string par2 = "";
                    string par3 = "";

                    string nodeIdEsod = "";

                    RCLocalDbConfig localConfig = new RCLocalDbConfig(db_conn);
                    lkcb_workflow.RCP5AccMapConfig accMapConfig = localConfig.get_current_p5_acc_map_config();
                    bool was_error = false;
                    bool was_warn = false;

                    // Same steps as the first block, with the form 310 transport type and its own
                    // task list.
                    nodeIdEsod = accMapConfig.get_node_id_for_otch_type(db_conn, (uint)lkcb_workflow.EDocP5TranType.P5_TRAN_DELTA_F310_IN, out was_warn, out was_error, false);

                    if (was_error)
                    {
                        err_msg = "В ВПБР клиенте не настроены учетные записи для работы с порталом ЕПВВ!";

                        return;
                    }

                    lkcb_workflow.RCP5TranInterHelper.get_in_rule_parameters("Zadacha_114;Zadacha_123", out par2, out par3);

                    db_conn.do_command_query_par("INSERT INTO public.tr_rules(id, tr_node_id,  action_param, pr,  active,name,filter_param,io_type) " +
                     "VALUES(" + nodeId.ToString() + ", :param01, :param02, 1, true, 'Дельта_ф310_входящие', :param03,0 )",
                     new string[] { nodeIdEsod, par2, par3 }, true, true);


                }



            }
            catch (Exception exc)
            {
                // Any exception, including one from the database calls, ends here and leaves a
                // non-empty err_msg, which callers treat as failure.
                err_msg = "Возникла ошибка: " + exc.Message;
            }
        }

        /// <summary>
        /// Runs the database checks only when a connection is given; with db null it returns true
        /// and checks nothing.
        /// </summary>
        public override bool check_after_select(out string err_msg,PsDb db)
        {
            err_msg = "";
            if (db != null)
            {

                // The rule setup below runs only after the transport module check passes.
                if (!RCP5UpdaterTr.is_rc_tran_module_exists(db))
                {
                    err_msg = "База данных не обновлена для работы с транспортным модулем!";
                    return false;
                }
                
                // +2018-05-14 второй вариант - заранее заполняем необходимыми узлами
                check_and_update_in_rules_for_delta_in_310(db, out err_msg);
                // check_and_update_in_rules_for_delta_in_310 signals failure only through a
                // non-empty err_msg, so this string test is the failure test.
                if (err_msg != "")
                {
                    return false;
                }
            }
            return true;
        }


        /// <summary>
        /// Strips the incoming-message prefix. When the name is longer than 23 characters and
        /// starts with _rc_p5_msg_in_ in any letter case, the first 23 characters are dropped: the
        /// 14-character prefix plus the 9 that follow it. For a 30-character name with that prefix,
        /// the last 7 characters remain. A name of exactly 23 characters, or one without the
        /// prefix, comes back unchanged.
        /// </summary>
        protected string remove_p5_in_pref(string file_name)
        {
            if (
                (file_name.Length > 23)
                && (file_name.ToLower().StartsWith("_rc_p5_msg_in_"))
               )
            {
                return file_name.Substring(23);

            }
            return file_name;
        }

        
        /// <summary>
        /// Handles every input file in list order. Returns true when the list was non-empty and no
        /// receipt stopped the run, or when the list was empty and flag_may_block_process is off.
        /// </summary>
        public override bool try_run(RCWorkContext context, RCStrProcessor s_proc, RCFileRecoverer f_recvr,bool is_background_mode)
        {
            bool ret = false;
            // Clears the processor's per-operation state; end_op at the bottom closes it again.
            s_proc.reset_for_new_op();



            PsDb db_conn = context.get_db_con();
            // The enumerator is built with the same two rule names that check_after_select
            // creates, and goes to fill_input_runtime_values with the input descriptors.
            CbP5DirEnumerator dirEnumerator = new CbP5DirEnumerator(db_conn, new string[] { "Дельта_кл_входящие", "Дельта_ф310_входящие" });

            s_proc.fill_input_runtime_values(input_params, get_op_name(), flag_in_files_removed, flag_may_block_process, f_recvr, null, dirEnumerator);
            string[] V_list;
            // get_rt_values returns the expanded file list; null or empty falls through to the
            // no-input branch.
            input_params[0].get_rt_values(out V_list);
            if (V_list != null && V_list.Length > 0)
            {
                try
                {
                    // ret is set true up front; afterwards only a failed parse without backup or
                    // the catch leave it false.
                    ret = true;
                    // The success counter is raised once per run, before any file is touched.
                    context.inc_succ_op_count();
                    context.flush_virtual_events();
                    for (int i = 0; i < V_list.Length; i++)
                    {
                        // A fresh s_files id is drawn for every list entry, including .sig files,
                        // which never use it.
                        int outFileId = (int)db_conn.get_seq_and_incr("s_files_file_id_seq", true);
                        string outFileShortName = file_utils.get_short_f_name(V_list[i]);
                        string outFilePath = file_utils.get_path(V_list[i]);

                        // Signature files are only removed and logged. A receipt's matching .sig
                        // is copied together with the receipt further down.
                        if (Path.GetExtension(outFileShortName).ToLower() == ".sig")
                        {
                            if (flag_in_files_removed)
                            {
                                // With file backup on, deletion goes through the recoverer;
                                // otherwise File.Delete removes the file directly.
                                if (context.get_rule_use_file_backup())
                                {
                                    f_recvr.make_safe_delete(V_list[i]);
                                }
                                else
                                {

                                    File.Delete(V_list[i]);
                                }
                                new REventFileDel(V_list[i], context).log();
                            }
                        }
                        else
                        {



                            // docGenTm becomes dt_create. docTm starts at DateTime.MinValue and
                            // keeps it unless the parser or the GUID lookup supplies a date.
                            DateTime docGenTm = DateTime.UtcNow;
                            string docIdOkudStr = "";
                            // docType is passed by ref, so DOC_TYPE_TK_KVIT remains when the
                            // parser sets no other type.
                            EDocType docType = EDocType.DOC_TYPE_TK_KVIT;
                            DateTime docTm = DateTime.MinValue;
                            string docStrNum = "";
                            string body_XML_str = "";
                            string body_ASif_str = "";

                            uint proc_status = CEDocProcStatus.DOC_PROC_STATUS_NOT_SET;
                            string resStr = "";
                            string request_id = "";


                            // The short name is recomputed from the full path with the prefix
                            // stripped; this stripped name feeds the result mask and the s_files
                            // row.
                            string outFileShortName2 = 
                            outFileShortName = remove_p5_in_pref(Path.GetFileName(V_list[i]));

                             // One call fills the OKUD code, type, date, number, XML body, status
                             // bits, the answered document's GUID (resStr), the receipt's
                             // request_id, and a message text used as the error text on failure.
                             ret =RCRuleOperationXmlParseKvit.parse_xml_kvit_direct(V_list[i], ref docIdOkudStr,
                                ref docType, ref docTm, ref docStrNum,
                                out body_XML_str, out proc_status, out resStr, out request_id, out body_ASif_str);
                            if (!ret)
                            {
                                // A failed parse is logged with the parser's message. With file
                                // backup on, the file is skipped and the loop goes on; otherwise
                                // the rule ends with an error and the remaining files are left as
                                // they are.
                                new REventRuleFileError(f_recvr, context, body_ASif_str, V_list[i]).log();
                                if (context.get_rule_use_file_backup())
                                {
                                    ret = true;
                                    continue;
                                }
                                context.set_last_rule_end_res(RCWorkContext.ELastRuleEndRes.LAST_RULE_RES_WAS_ERROR, body_ASif_str);
                                break;
                            }

                            // resStr is pasted into SQL literals below, so single quotes are
                            // doubled; a null resStr becomes empty.
                            string resStrSql = (resStr ?? "").Replace("'", "''");

                            // The whole file is read as text in the system default encoding and
                            // kept for s_files_ext, the event body and the notifications.
                            string file_body = System.IO.File.ReadAllText(V_list[i], Encoding.Default);

                            RCTagCollection tagCollection = context.get_f_data().get_form_tags(false);
                            RCFormTag form_tag = null;
                            List<Tuple<RCFormTag, DateTime>> tagReqDocLst = new List<Tuple<RCFormTag, DateTime>>();
                            int tag_form_id = -1;

                            // An OKUD code in the receipt decides the form tag. Without one, the
                            // answered document's GUID is looked up in earlier records. If neither
                            // matches, tag_form_id stays -1.
                            if (docIdOkudStr != "")
                            {
                                form_tag = tagCollection.get_tag_by_okud(docIdOkudStr);
                                if (form_tag != null)
                                {
                                    tag_form_id = form_tag.get_id();
                                }
                            }
                            else if (resStr != "")
                            {
                                // 2018-01-15 добавил по входящему!!!
                                NpgsqlDataReader data_reader = null;
                                // надо искать и в s_files и в s_tr_files!
                                db_conn.do_exec_query("select s_files.tag_id, s_files.doc_date  FROM s_files " +
                                        " LEFT JOIN s_files2tr ON s_files.file_id = s_files2tr.file_id " +
                                        " LEFT JOIN s_tr_files ON s_files2tr.tr_file_id  = s_tr_files.tr_file_id" +
                                        "  WHERE s_files.file_guid = '" + resStrSql + "' OR "+
                                        "    s_tr_files.file_guid = '" + resStrSql + "' AND s_files.tag_id > -1", out data_reader, true);

                                // Rows come from s_files whose file_guid equals resStr, or from
                                // transport files whose file_guid equals it. AND binds tighter
                                // than OR, so tag_id > -1 limits only the second match. Each row
                                // overwrites tag_form_id and form_tag, so the last row read
                                // decides, and any non-null doc_date replaces docTm.
                                while (data_reader.Read())
                                {
                                    tag_form_id = (int)data_reader["tag_id"];
                                    form_tag = tagCollection.get_tag_by_id(tag_form_id);
                                    if (data_reader["doc_date"] != DBNull.Value)
                                    {
                                        docTm = (DateTime)data_reader["doc_date"];
                                    }
                                    if ((data_reader["doc_date"] != DBNull.Value)
                                        && (form_tag != null)
                                        )
                                    {
                                        tagReqDocLst.Add(new Tuple<RCFormTag, DateTime>(form_tag, docTm));
                                    }
                                }
                                data_reader.Close();
                                // form_tag is still null when no row matched or no matched tag_id
                                // is in the collection; the lookup is then repeated against
                                // s_files.file_guid2. tag_form_id may already hold an id whose tag
                                // was not found.
                                if (form_tag == null)
                                {
                                    db_conn.do_exec_query("select s_files.tag_id,  s_files.doc_date  FROM s_files "+
 " LEFT JOIN s_files2tr ON s_files.file_id = s_files2tr.file_id " +
" LEFT JOIN s_tr_files ON s_files2tr.tr_file_id  = s_tr_files.tr_file_id" +
 "  WHERE s_files.file_guid2 = '" + resStrSql + "' OR "+
 "    s_tr_files.file_guid = '" + resStrSql + "' AND s_files.tag_id > -1", out data_reader, true);

                                    while (data_reader.Read())
                                    {
                                        tag_form_id = (int)data_reader["tag_id"];
                                        form_tag = tagCollection.get_tag_by_id(tag_form_id);
                                        if (data_reader["doc_date"] != DBNull.Value)
                                        {
                                            docTm = (DateTime)data_reader["doc_date"];
                                        }
                                        if ((data_reader["doc_date"] != DBNull.Value)
                                            && (form_tag != null)
                                            )
                                        {
                                            tagReqDocLst.Add(new Tuple<RCFormTag, DateTime>(form_tag, docTm));
                                        }
                                    }
                                    data_reader.Close();
                                }
                            }


                            // The runtime store carries the stripped short name, the form tag
                            // (possibly null) and the report date into mask expansion.
                            RCRuntimeStore f_rt_store = new RCRuntimeStore(outFileShortName, form_tag);
                            f_rt_store.set_doc_otch_date(docTm);


                            string[] analize_res_v = null;
                            // Expands the result mask with N-on-X processing and count 1.
                            s_proc.fill_res_value(result, RCStrProcessor.EnStrProcType.STR_PROC_TYPE_N_ON_X, 1, f_rt_store);

                            result.get_rt_values(out analize_res_v);

                            // Any count other than one throws a SystemException; the catch below
                            // turns it into a rule error, and the remaining files are not
                            // processed.
                            if (analize_res_v.Length != 1)
                            {
                                throw new SystemException("Внутрення ошибка выполнения правила");
                            }

                            // The comparison ignores case, so a destination that differs only in
                            // letter case counts as the same file and nothing is copied.
                            if (V_list[i].ToLower() != analize_res_v[0].ToLower())
                            {
                                file_utils.safe_copy_file_warn(V_list[i], analize_res_v[0], 1, false);

                                // A signature next to the receipt as name.sig is copied to the
                                // destination path plus .sig; its own list entry is handled by the
                                // .sig branch.
                                string inFileSig = V_list[i] + ".sig";
                                string outFileSig = analize_res_v[0] + ".sig";
                                if (File.Exists(inFileSig))
                                {
                                    file_utils.safe_copy_file_warn(inFileSig, outFileSig, 1, false);
                                }

                            }

                            // Any earlier s_files row carrying this receipt's request_id is
                            // deleted first, so loading the same receipt again does not add a
                            // second row for it.
                            db_conn.do_command_query("DELETE FROM s_files WHERE file_guid = " + sql_utils.StrOrNull(request_id), true);


                            string query;
                            // The row records the source file's name and directory (not the
                            // copy's), the receipt number with quotes doubled, the type as an
                            // integer, tag_form_id (-1 when unresolved), io_type 1 and request_id
                            // as file_guid. Short name, path and rule name are bound parameters.
                            query = "INSERT INTO s_files(file_id, dt_create, f_short_name, f_path, doc_date, str_doc_req,"
                          + "doc_internal_type, tag_id, str_proc_res, proc_status, s_rule_id,"
                          + "s_rule_str_name, io_type, file_guid) VALUES ("
                          + outFileId.ToString()
                          + ", " + sql_utils.DateTime_ToSqlDateTimeStr(docGenTm, true)
                          + ",:param01,:param02,"
                          + sql_utils.DateTime_ToSqlDateTimeStr(docTm, true)
                          + ",'"
                          + (docStrNum ?? "").Replace("'", "''") + "',  "
                          + ((int)docType).ToString()
                          + "," + tag_form_id.ToString()
                          + ",NULL," + proc_status.ToString()
                          + "," + context.get_curr_rule_id().ToString()
                          + ",:param03"
                          + "," + (1).ToString()
                          + "," + sql_utils.StrOrNull(request_id) + ");";

                            db_conn.do_command_query_par(query, new string[]{ outFileShortName , outFilePath , context.get_curr_rule_name()},    true);

                            // The raw file text and the parsed XML body are stored in s_files_ext
                            // under the same file_id.
                            query = "INSERT INTO s_files_ext(file_id, body_long, body_short) VALUES ("
                                       + outFileId.ToString()
                                       + ", :param01, :param02"
                                       + " );";
                            db_conn.do_command_query_par(query, new string[]{ file_body, body_XML_str},   true);

                            // связка единственно найденного по request_id


                            NpgsqlDataReader data_reader2 = null;
                            // Looks for the documents this receipt answers, first by
                            // s_files.file_guid equal to resStr.
                            db_conn.do_exec_query("SELECT file_id FROM s_files WHERE "+
 " file_guid = '" + resStrSql + "'" ,
                                 out data_reader2, true);
                            List<int> file_in_id_lst = new List<int>();

                            while(data_reader2.Read())
                            {
                                file_in_id_lst.Add((int)data_reader2["file_id"]);
                            }
                            data_reader2.Close();
                            // file_guid2 is tried only when nothing matched by file_guid.
                            if(file_in_id_lst.Count == 0)
                            {
                                db_conn.do_exec_query("SELECT s_files.file_id, s_files2tr.tr_file_id " +
                                    "  FROM s_files LEFT JOIN s_files2tr ON s_files.file_id = s_files2tr.file_id WHERE "+
"  s_files.file_guid2 = '"+
                                    resStrSql + "'" ,
                                 out data_reader2, true);
                                while (data_reader2.Read())
                                {
                                    // из-за того что страшный косяк при парсинге загрузки файлов
                                    // записана квитанция в file_id
                                    if (docType == EDocType.DOC_TYPE_TK_KVIT)
                                    {
                                        // The transport file comes from s_files2tr; a document
                                        // without one gives no link.
                                        if (data_reader2["tr_file_id"] != DBNull.Value)
                                            file_in_id_lst.Add((int)data_reader2["tr_file_id"]);
                                    }
                                    else
                                    {
                                        file_in_id_lst.Add((int)data_reader2["file_id"]);
                                    }
                                }
                                data_reader2.Close();

                            }
                            // For each answered record, the receipt is stored as file_id_in and
                            // the answered record as file_id_out. The DELETE removes the same pair
                            // the INSERT adds, so repeated loads do not duplicate the link.
                            for (int n = 0; n < file_in_id_lst.Count; n++)
                            {
                                int file_id_in = file_in_id_lst[n];
                                db_conn.do_command_query("DELETE FROM s_files_inout WHERE file_id_in = " + outFileId.ToString()
                                    + " AND file_id_out = " + file_id_in.ToString(), true);

                                db_conn.do_command_query("INSERT INTO s_files_inout(file_id_out, file_id_in) VALUES ("
                                    + file_id_in.ToString() + "," + outFileId.ToString() + ")", true);
                                // обновить статус файла

                                db_conn.do_exec_query("SELECT proc_status FROM s_files WHERE file_id =" + file_id_in.ToString(),
                                    out data_reader2, true);
                                // The answered record's status is ORed with the receipt's: a
                                // stored 2 with receipt status 8 becomes 10, so bits only
                                // accumulate. The reader is closed on both branches before the
                                // next command runs.
                                if (data_reader2.Read())
                                {
                                    uint proc_status_in = (uint)(int)data_reader2["proc_status"];
                                    proc_status_in = proc_status_in | proc_status;
                                    data_reader2.Close();

                                    db_conn.do_command_query("UPDATE s_files SET proc_status = " + proc_status_in.ToString() + " WHERE file_id = " +
                                        file_id_in.ToString(), true);

                                }
                                else
                                {
                                    data_reader2.Close();
                                }


                            }


                            // One operation event per filed receipt, numbered by its position i in
                            // the input list and carrying the destination path.
                            REventOp ev = new REventOp(context, this, REventOp.EOpEvenType.Op1on1);
                            ev.set_step_num(i);
                            ev.set_tag_form_id(tag_form_id);
                            ev.set_out_fname(analize_res_v[0]);
                            ev.log();

                            string notify_capt = "";
                            ELogLevel notify_log_level = ELogLevel.UA_LOG_INFO;
                            string path_f_lst = "";
                            string body_full = "";
                            if (form_tag != null)
                            {
                                path_f_lst = "\"" + form_tag.get_name() + "\"";
                            }

                            // The caption gives the receipt number and the report date; with no
                            // date found, it shows DateTime.MinValue's date.
                            notify_capt = "Получена квитанция " + docStrNum + " на исх.документ с отчетной датой " + docTm.Date.ToShortDateString();

                            if (path_f_lst != "")
                            {
                                notify_capt = notify_capt + " и формой " + path_f_lst;
                            }
                            notify_capt = notify_capt + ", результат: " + CEDocProcStatus.get_str_long_val(proc_status, body_XML_str);
                            // Status bits 8 or 1 raise the log level to warning; other values stay
                            // at info.
                            if (((proc_status & 8u) > 0)
                            || ((proc_status & 1u) > 0))
                            {
                                notify_log_level = ELogLevel.UA_LOG_WARN;

                            }
                            body_full = notify_capt + "\r\n";


                            body_full += "Полный текст квитанции:\r\n";
                            body_full += file_body;

                            REventContext ev2 = new REventContext(context, notify_log_level, notify_capt, body_full);
                            ev2.set_tag_form_id(tag_form_id);
                            ev2.log();

                            // Notifications need a form tag. Only the two IES types choose a
                            // notifier type; any other type keeps NOTIFY_TYPE_NO_VALUE, and
                            // neither send call inside the loop runs for it.
                            if (form_tag != null)
                            {
                                RCSmtpNoterConfig email_nc = (new RCLocalDbConfig(db_conn)).get_current_smtp_noter_config();
                                RCfData f = context.get_f_data();
                                RCNotifyType nt = RCNotifyType.NOTIFY_TYPE_NO_VALUE;
                                if(docType == EDocType.DOC_TYPE_KLICO_IES1)
                                {
                                    nt = RCNotifyType.NOTIFY_TYPE_ERR_IES1;
                                }
                                if (docType == EDocType.DOC_TYPE_KLICO_IES2)
                                {
                                    nt = RCNotifyType.NOTIFY_TYPE_ERR_IES2;
                                }


                                
                                List<RCNotify> notifies;


                                // Fills the list with the active notifiers of type nt for this
                                // form; each is then cast to the class matching nt.
                                f.get_active_notificators(out notifies,nt, form_tag);
                                for (int p = 0; p < notifies.Count; p++)
                                {


                                    if (nt == RCNotifyType.NOTIFY_TYPE_ERR_IES1)
                                    {
                                        (notifies[p] as RCNotifyErrIES1).try_send_notify(context, form_tag, email_nc, docStrNum, docTm, proc_status, file_body, body_XML_str);
                                    }

                                    if (nt == RCNotifyType.NOTIFY_TYPE_ERR_IES2)
                                    {
                                        (notifies[p] as RCNotifyErrIES2).try_send_notify(context, form_tag, email_nc, docStrNum, docTm, proc_status, file_body, body_XML_str);
                                    }

                                }


                            }

                            // The sequence is advanced once per filed receipt; its returned value
                            // is not kept here.
                            db_conn.get_seq_and_incr("files_state_seq", true);
                            // The input file is removed only after all database writes and
                            // notifications for it; the delete event carries the form tag id.
                            if (flag_in_files_removed)
                            {
                                if (context.get_rule_use_file_backup())
                                {
                                    f_recvr.make_safe_delete(V_list[i]);
                                }
                                else
                                {

                                    File.Delete(V_list[i]);
                                }
                                REventFileDel ev1 = new REventFileDel(V_list[i], context);
                                ev1.set_tag_form_id(tag_form_id);
                                ev1.log();
                            }
                            // Records the destination path in the processor's result statistics.
                            s_proc.add_result_stat(analize_res_v[0]);



                        }



                    }
                }
                catch (SystemException e)
                {
                    // Processing stops at the failing file, and the exception's message goes to
                    // both the recoverer's reason text and the rule result.
                    RexBaseException rex=new RexBaseException(e);
                    ret = false;
                    f_recvr.set_input_rule_files_reason_text(e.Message);
                    context.set_last_rule_end_res(RCWorkContext.ELastRuleEndRes.LAST_RULE_RES_WAS_ERROR,e.Message);
                }
            }
            else
            {
                // With no input files, a blocking operation returns false with
                // LAST_RULE_RES_NO_NEW_OP and an empty message; otherwise an empty run counts as
                // success.
                if (flag_may_block_process)
                {
                    ret = false;

                    context.set_last_rule_end_res(RCWorkContext.ELastRuleEndRes.LAST_RULE_RES_NO_NEW_OP, "");

                }
                else
                {
                    ret = true;
                }
            }
            // Closes the processor state opened by reset_for_new_op on both the processed path and
            // the empty path.
            s_proc.end_op();


            return ret;
        }
    }
}
