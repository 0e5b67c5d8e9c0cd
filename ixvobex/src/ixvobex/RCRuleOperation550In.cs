/*
 * Defines a rule operation that receives 550-P archives and receipts and places the received files
 * into a result folder. The constructor and post_load_xml fix three inputs: the file list, the
 * recipient crypto contact and the reception mode. pack_to_xml and load_from_xml round-trip these
 * together with copy_res_in_uv, and the form methods show and save them. try_run sets up signing
 * for the recipient and feeds the inputs to a Cb550InContext. It then processes and registers the
 * files in one database transaction, hands the results to move_files_to_result, and reports counts
 * and sends notifications.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;

using Npgsql;
using ixvobex;
using cb_workflow;
using epvv_workflow;
using lkcb_workflow;

namespace ixvobex
{
    class RCRuleOperation550In : RCRuleOperation550
    {
        /// <summary>
        /// When false, incoming receipts of type DOC_TYPE_550_UV_IN get no result path. The value
        /// is kept in the rule XML and is set from checkbox 4 of the edit form.
        /// </summary>
        protected bool copy_res_in_uv = true;

        public RCRuleOperation550In()
            : base()
        {
            op_name_idx = 28;
            op_info = @"550_IN
обработка архивных файлов по 550-П (639-П) на прием состоящих из:
- Электронных сообщений о случаях отказа в выполнении распоряжения
клиента о совершении операции, отказа от заключения договора
банковского счета (вклада) и (или) расторжения договора банковского
счета (вклада) с клиентом
- Уведомлений о принятии (непринятии) территориальным учреждением
Банка России архивного файла кредитной организации (филиала)

Входные параметры:
 параметр 1 - список файлов.
    Тип:Файловый, список.
 параметр 2 - банк получатель СКЗИ-абонент.
    Тип:Контакт
Результат:
    Тип:Файловый, список.
  путь назначения для выгрузки ЭС и уведомлений. задаётся
  через <RES_NAME>,<RES_EXT>";

            // Index 0 is the list of files to pick up, 1 is the code of the receiving crypto
            // contact, and 2 is the reception-mode name, which defaults to the flow 0 name.
            // try_run and the form code index these slots directly.
            input_params = new RCOpArgDescriptor[3];
            input_params[0] = new RCOpArgDescriptor();
            input_params[0].arg_info = "Входной список файлов - папка для забора входящих архивов (forsend и т.д...) ";
            input_params[0].arg_name = "Входной список файлов";
            input_params[0].arg_type = RCOpArgType.OP_ARG_TYPE_FILE;
            input_params[0].is_file_type = true;
            input_params[0].is_list = true;
            input_params[1] = new RCOpArgDescriptor();
            input_params[1].arg_info = "Абонент-получатель (банк-получатель сообшения по 550-П)";
            input_params[1].arg_name = "Абонент-получатель";
            input_params[1].arg_type = RCOpArgType.OP_ARG_TYPE_AB_CRYPT;
            input_params[1].is_file_type = false;
            input_params[1].is_list = false;

            input_params[2] = new RCOpArgDescriptor();
            input_params[2].arg_info = "Режим приема";
            input_params[2].arg_name = "Режим приема";
            input_params[2].arg_type = RCOpArgType.OP_ARG_TYPE_STRING;
            input_params[2].is_file_type = false;
            input_params[2].is_list = false;
            input_params[2].fill_param_value(EDocRFoivWorkFlowType.str_flow_name(0u));

            // The result mask is expanded for each file, and try_run requires it to expand to
            // exactly one path whose directory exists.
            result = new RCOpArgDescriptor();
            result.arg_info = "Папка для излечения файлов ЭС и уведомлений для АБС (заканчивается символом '')";
            result.arg_name = "маска пути файлов назначения - задайте маску пути входных файлов для АБС";
            result.arg_type = RCOpArgType.OP_ARG_TYPE_FILE;
            result.is_list = true;

            result_secondary = new RCOpArgDescriptor();
            result_secondary.arg_info = "бэкап полученных файлов, маска пути файлов";
            result_secondary.arg_name = "бэкап полученных файлов, маска пути для сохранения полученных входных файлов";
            result_secondary.arg_type = RCOpArgType.OP_ARG_TYPE_FILE;
            result_secondary.is_list = true;


            // Inputs are removed after a productive run, and with no input files try_run ends the
            // cycle with the no-new-operation result.
            flag_in_files_removed = true;
            flag_may_block_process = true;
        }

        public override void
        post_load_xml()
        {
            // Upgrades a stored rule that has fewer than three inputs: it keeps the first two and
            // appends the reception-mode input set to flow 0, so later code can index
            // input_params[2]. At least two stored inputs are expected.
            if (input_params.Length >= 3)
                return;
            RCOpArgDescriptor[] _input_params = new RCOpArgDescriptor[3];
            _input_params[0] = input_params[0];
            _input_params[1] = input_params[1];
            _input_params[2] = new RCOpArgDescriptor();
            _input_params[2].arg_info = "Режим приема";
            _input_params[2].arg_name = "Режим приема";
            _input_params[2].arg_type = RCOpArgType.OP_ARG_TYPE_STRING;
            _input_params[2].is_file_type = false;
            _input_params[2].is_list = false;
            _input_params[2].fill_param_value(EDocRFoivWorkFlowType.str_flow_name(0u));
            input_params = _input_params; // перезаписали правило
        }

        public override string
        pack_to_xml(bool hash_mode = false)
        {
            string _res_str = "";

            // Flags are written with bool.ToString(), whose "True" load_from_xml matches
            // literally. Input descriptors are written in array order, so reloading restores the
            // same indices.
            _res_str = "<" + get_real_type_name() + ">\r\n";
            _res_str += "<flag_in_files_removed>" + flag_in_files_removed.ToString() + "</flag_in_files_removed>\r\n";
            _res_str += "<flag_may_block_process>" + flag_may_block_process.ToString() + "</flag_may_block_process>\r\n";
            _res_str += "<copy_res_in_uv>" + copy_res_in_uv.ToString() + "</copy_res_in_uv>\r\n";
            if (input_params != null)
            {
                for (int i = 0; i < input_params.Length; i++)
                {
                    _res_str += input_params[i].pack_to_xml("input_params", hash_mode);
                    _res_str += "\r\n";
                };
            }
            if (result != null)
            {
                _res_str += result.pack_to_xml("result", hash_mode);
                _res_str += "\r\n";
            }
            if (result_secondary != null)
            {
                _res_str += result_secondary.pack_to_xml("result_secondary", hash_mode);
                _res_str += "\r\n";
            }
            _res_str += "</" + get_real_type_name() + ">\r\n";
            return _res_str;
        }

        public override void
        load_from_xml(string xml_str)
        {
            // Resets result, input_params and copy_res_in_uv first, so an empty string or a
            // missing root element leaves result and input_params null. The other flags and
            // result_secondary are not reset, and result_secondary is replaced from XML only when
            // it is already non-null.
            result = null;
            copy_res_in_uv = true;
            input_params = null;
            if (xml_str.Trim() == "")
                return;

            XmlDocument _xmlDoc = new XmlDocument();
            System.IO.StringReader _sr = new System.IO.StringReader(xml_str);
            _xmlDoc.Load(_sr);
            XmlNode _node_0 = _xmlDoc.GetElementsByTagName(get_real_type_name())[0];
            if (_node_0 == null)
                return;
            XmlElement _elem;

            for (int i = 0; i < _node_0.ChildNodes.Count; i++)
            {
                // Each child of the root is cast to XmlElement, so only elements are expected
                // under it.
                _elem = (XmlElement)_node_0.ChildNodes[i];
                if (_elem.Name == "flag_in_files_removed")
                {
                    flag_in_files_removed = (_elem.InnerText == "True");
                }
                if (_elem.Name == "flag_may_block_process")
                {
                    flag_may_block_process = (_elem.InnerText == "True");
                }
                if (_elem.Name == "copy_res_in_uv")
                {
                    copy_res_in_uv = (_elem.InnerText == "True");
                }
                if (_elem.Name == "RCOpArgDescriptor")
                {

                    // Input descriptors are appended in document order, growing the array by one
                    // each time; three such elements yield input_params[0] to [2] in the order
                    // written.
                    if (_elem.GetAttribute("field_name") == "input_params")
                    {
                        RCOpArgDescriptor _op_desc = null;
                        _op_desc = new RCOpArgDescriptor(_elem.OuterXml);
                        if (input_params == null)
                        {
                            input_params = new RCOpArgDescriptor[1];
                            input_params[0] = _op_desc;
                        }
                        else
                        {
                            RCOpArgDescriptor[] new_input_params = new RCOpArgDescriptor[input_params.Length + 1];
                            for (int j = 0; j < input_params.Length; j++)
                                new_input_params[j] = input_params[j];
                            new_input_params[input_params.Length] = _op_desc;
                            input_params = new_input_params;
                        }
                    }

                    if (_elem.GetAttribute("field_name") == "result")
                    {
                        result = new RCOpArgDescriptor(_elem.OuterXml);
                    }
                    if (_elem.GetAttribute("field_name") == "result_secondary" && result_secondary != null)
                    {
                        result_secondary = new RCOpArgDescriptor(_elem.OuterXml);
                    }
                }
            }
        }

        public override RCRuleOperationBase
        create_copy()
        {
            // Builds a fresh instance, copies the shared base settings, then copies the one field
            // this class adds.
            RCRuleOperation550In _res = new RCRuleOperation550In();
            _res.copy_base_class_params_from(this);
            _res.copy_res_in_uv = this.copy_res_in_uv;
            return _res;
        }

        public override
        void init_controls(CFormRuleOpEdit op_form)
        {
            // Form slots 1 to 3 hold the three inputs, with the mode slot offering the flow list.
            // Slot 4 is the copy_res_in_uv checkbox, which save_from_controls_childs reads back
            // from the same slot.
            op_form.Text = get_sdt_form_capture(op_form.op_n_pos);
            op_form.init_base_geometry(0);

            op_form.fill_extra_params_panel();


            /*	***	Входной параметр - Входной список файлов	***	*/
            op_form.fill_input_agr_ctrl(input_params[0], 1);

            /*	***	Входной параметр - Абонент-получатель	***	*/
            op_form.fill_input_agr_ctrl(input_params[1], 2);

            // Способ приема
            op_form.fill_input_agr_ctrl(input_params[2], 3, false, false, false, EDocRFoivWorkFlowType.get_st_flow_list());

            op_form.fill_input_cb(4, "Выгружать в папку результата квитанции о приеме отправленных архивов", copy_res_in_uv);


            op_form.fill_result_panel(result);

            op_form.fill_result_secondary_panel(result_secondary);
        }

        public override bool
        save_from_controls_childs(CFormRuleOpEdit op_form, byte func1, byte func2, byte func3, PsDb db_conn, RCRule p_rule)
        {
            // For any mode other than flow 0, checks and updates the incoming rules for the wz
            // charter type, in test mode when the mode is flow 2. On failure the error is shown
            // and false is returned before the checkbox is read.
            if (input_params[2].get_filled_text() != EDocRFoivWorkFlowType.str_flow_name(0u))
            {
                bool is_test = false;
                if (input_params[2].get_filled_text() == EDocRFoivWorkFlowType.str_flow_name(2u))
                    is_test = true;
                string _err_txt = "";
                if (!RCRFoivFactory.check_and_update_in_rules_for_rfoiv(db_conn, new EnRFoivCharterType("wz"), is_test, out _err_txt))
                {
                    base_utils.ShowErrorMessage(_err_txt);
                    return false;
                }
            }
            op_form.get_input_cb(4, ref copy_res_in_uv);
            return true;
        }


        public override bool try_run(RCWorkContext context, RCStrProcessor s_proc, RCFileRecoverer f_recvr, bool is_background_mode)
        {
            // Returns true only when at least one result file was produced without a caught
            // SystemException, or when the input list is empty and flag_may_block_process is off.
            bool _op_was_run = false;
            s_proc.reset_for_new_op();
            string _err_txt = "";
            RCFileEnumerator _in_enumirator = null;
            RCfData f_data = context.get_f_data();

            PsDb db_conn = context.get_db_con();
            // Flow 0 leaves _in_enumirator null. Flow 2 creates the wz directory enumerator in
            // test mode, and any other flow creates it in normal mode.
            uint flow = EDocRFoivWorkFlowType.str_to_uint(input_params[2].get_filled_text());
            if (flow != 0u)
            {
                if (flow == 2u)
                    _in_enumirator = new RFoivInDirEnumerator(db_conn, new EnRFoivCharterType("wz"), true);
                else
                    _in_enumirator = new RFoivInDirEnumerator(db_conn, new EnRFoivCharterType("wz"), false);
            }

            s_proc.fill_input_runtime_values(input_params, get_op_name(), flag_in_files_removed, flag_may_block_process, f_recvr, null, _in_enumirator);


            RCSignaContext _sign_context = null;
            // The contact is looked up by the code entered in input 1. A miss is not acted on
            // here; it becomes an exception inside the try block, so it is recorded as the rule's
            // error result.
            RCSignaContact _contact_contr = f_data.get_scontact_by_strcode(input_params[1].get_filled_text());
            if (_contact_contr != null)
                _contact_contr.cache_s_conf(f_data);

            string[] _input_files;
            input_params[0].get_rt_values(out _input_files);
            StringBuilder sb_res_ok = new StringBuilder();
            StringBuilder sb_res_ok_uv = new StringBuilder();

            if (_input_files != null && _input_files.Length > 0)
            {
                List<REventRuleFileError> in_list_file_errs = new List<REventRuleFileError>();
                NpgsqlTransaction _db_tr = null;
                Cb550InContext _Cb550In = null;

                // Per-type counters for the reports; each result file increments the counter of
                // its doc_type. A type outside these keys makes the increment throw
                // KeyNotFoundException, a SystemException caught below.
                SortedList<EDoc550Type, int> _processed_docs_588 = new SortedList<EDoc550Type, int>
                {
                    {EDoc550Type.DOC_TYPE_550_DOC_IN, 0},
                    {EDoc550Type.DOC_TYPE_550_UV_IN, 0},
                    {EDoc550Type.DOC_TYPE_550_UV_OUT, 0},
                    {EDoc550Type.DOC_TYPE_550_TRANSP_FILE_IN, 0},
                    {EDoc550Type.DOC_TYPE_550_TRANSP_FILE_OUT, 0},
                    {EDoc550Type.DOC_TYPE_NOT_SET, 0},
                };

                try
                {

                    // The recipient contact and its crypto configuration are checked before any
                    // file is touched, and the lack of either aborts the whole run through the
                    // catch block.
                    if (_contact_contr == null)
                        throw new SystemException("Не удаётся идентифицировать получателя в имеющихся СКЗИ.");
                    RCSignaConf _sg_conf = _contact_contr.get_s_conf_ptr();
                    if (_sg_conf == null)
                        throw new SystemException("RCRuleOperation550In.try_run - NULL pointer SC-conf");


                    // One signing context serves all files and is closed in finally.
                    _sign_context = new RCSignaContext();
                    _sign_context.init_sign_local(_sg_conf, out _err_txt);
                    context.inc_succ_op_count();

                    context.flush_virtual_events();

                    _Cb550In = new Cb550InContext(db_conn, TrGlobal.ProgDataAppDir, context);
                    // Each input file is offered to the context. Rejected files become error
                    // events carrying the rejection text, logged in finally, while the accepted
                    // files go on to processing.
                    for (int i = 0; i < _input_files.Length; i++)
                    {
                        if (_Cb550In.add_source_file(_input_files[i], out _err_txt, i) == false)
                        {
                            REventRuleFileError new_err = new REventRuleFileError(f_recvr, context, _err_txt, _input_files[i]);
                            in_list_file_errs.Add(new_err);
                        }
                    }

                    if (_Cb550In.getSourceFilesCount() > 0)
                    {
                        // All database work for the batch runs in one transaction. An exception
                        // before the commit leaves _db_tr set, so finally rolls everything back.
                        _db_tr = db_conn.begin_transaction();
                        List<CbDocEvtParams> lstEventParams;
                        // processFile is called until it reports no more work, and each call's
                        // event parameters are logged as one file-out event.
                        while (_Cb550In.processFile(_sign_context, _contact_contr, out lstEventParams))
                        {
                            if (lstEventParams.Count > 0)
                                new REventFnsFileOut(context, this, lstEventParams).log();
                        }
                        RCFns550TempFile new_uv;
                        // Parallel lists: each result file's source path goes to DocFiles or
                        // UvFiles. The same index in the matching CopiedToFolder and
                        // CreateMessages lists holds its target path and message, so the three
                        // lists of one kind stay the same length.
                        List<string> DocFiles = new List<string>();
                        List<string> UvFiles = new List<string>();
                        List<string> DocFilesCopiedToFolder = new List<string>();
                        List<string> UvFilesCopiedToFolder = new List<string>();
                        List<string> DocFilesCreateMessages = new List<string>();
                        List<string> UvFilesCreateMessages = new List<string>();

                        while (_Cb550In.get_next_file_to_result(out new_uv))
                        {
                            string _new_file_path = "";
                            Fns550DocRequistes _doc_rqs = new_uv._rt_db_reqs;
                            string _s_file_name = new_uv.real_file_path;
                            string _s_file_short_name = System.IO.Path.GetFileName(_s_file_name);
                            string _root_doc_short_name = "";
                            // The root name is the outgoing document the file relates to, falling
                            // back to the transport file name. It is stripped of its extension and
                            // uppercased, so afn_1.arj becomes AFN_1.
                            if (_doc_rqs.root_doc_name != "")
                                _root_doc_short_name = _doc_rqs.root_doc_name;
                            else
                                _root_doc_short_name = new_uv.trasn_file_short;
                            if (!string.IsNullOrEmpty(_root_doc_short_name))
                                _root_doc_short_name = System.IO.Path.GetFileNameWithoutExtension(_root_doc_short_name).ToUpper();

                            // The runtime store supplies the file name, reporting date and root
                            // name to the result and backup path masks.
                            RCRuntimeStore _new_res_rt_store = new RCRuntimeStore(_s_file_short_name, "", "", _doc_rqs.root_doc_date, _root_doc_short_name);

                            StringBuilder _file_info_for_reg = new StringBuilder("Получен " + _doc_rqs.str_doc_req + " '" + _doc_rqs.short_file_name + "'");
                            _processed_docs_588[_doc_rqs.doc_type]++;

                            // Incoming documents and incoming transport files count as documents;
                            // every other type, both receipt types included, goes to the receipt
                            // lists.
                            if (_doc_rqs.doc_type == EDoc550Type.DOC_TYPE_550_DOC_IN || _doc_rqs.doc_type == EDoc550Type.DOC_TYPE_550_TRANSP_FILE_IN)
                                DocFiles.Add(_s_file_name);
                            else
                                UvFiles.Add(_s_file_name);

                            // Read as (UV_IN and copy_res_in_uv) or not UV_IN. Every type other
                            // than an incoming receipt gets a result path, and an incoming receipt
                            // gets one only when copy_res_in_uv is set.
                            if (_doc_rqs.doc_type == EDoc550Type.DOC_TYPE_550_UV_IN && copy_res_in_uv || _doc_rqs.doc_type != EDoc550Type.DOC_TYPE_550_UV_IN)
                            {

                                s_proc.fill_res_value(result, RCStrProcessor.EnStrProcType.STR_PROC_TYPE_N_ON_X, 0, _new_res_rt_store);
                                string[] rt_res1;
                                result.get_rt_values(out rt_res1);
                                // Either check failing here aborts the batch and rolls back the
                                // transaction.
                                if (rt_res1.Length != 1)
                                    throw new SystemException("Внутрення ошибка выполнения правила");
                                string rt_res_part1 = file_utils.get_directory_name(rt_res1[0]);
                                if (!Directory.Exists(rt_res_part1))
                                    throw new SystemException("Путь для выгрузки файлов не найден (проверьте папку выгрузки): '" + rt_res_part1 + "'");
                                _new_file_path = System.IO.Path.Combine(rt_res_part1, _s_file_short_name);
                                _file_info_for_reg.Append(" - выгружен в папку: " + rt_res_part1);
                                // The row's f_path is switched to the result directory before the
                                // commit.
                                db_conn.do_command_query_par("UPDATE s_550_files SET f_path = :param01 WHERE file_id=" + _doc_rqs.get_db_id(), new string[] {System.IO.Path.GetDirectoryName(_new_file_path)}, true, true);
                                _Cb550In.addFileInfo2Buffer(new_uv, _file_info_for_reg);
                                if (_doc_rqs.doc_type == EDoc550Type.DOC_TYPE_550_DOC_IN || _doc_rqs.doc_type == EDoc550Type.DOC_TYPE_550_TRANSP_FILE_IN)
                                {
                                    DocFilesCopiedToFolder.Add(_new_file_path);
                                    DocFilesCreateMessages.Add(_file_info_for_reg.ToString());
                                }
                                else
                                {
                                    UvFilesCopiedToFolder.Add(_new_file_path);
                                    UvFilesCreateMessages.Add(_file_info_for_reg.ToString());
                                }
                            }
                            else
                            {
                                // Without a result path, an empty string keeps
                                // UvFilesCopiedToFolder aligned with UvFiles, and the message is
                                // still recorded.
                                _Cb550In.addFileInfo2Buffer(new_uv, _file_info_for_reg);
                                UvFilesCopiedToFolder.Add("");
                                UvFilesCreateMessages.Add(_file_info_for_reg.ToString());
                            }

                            // бэкап файлов для исследований
                            string dest_full_reserv_path;
                            // A backup copy is tried for every result file; the row's
                            // f_path_reserv is set to the backup directory only when the copy
                            // succeeds.
                            if (create_reserve_copy(s_proc, _new_res_rt_store, _s_file_short_name, _s_file_name, out dest_full_reserv_path))
                            {
                                db_conn.do_command_query_par("UPDATE s_550_files SET f_path_reserv = :param01 where file_id="
                                    + _doc_rqs.get_db_id(), new string[] { System.IO.Path.GetDirectoryName(dest_full_reserv_path) });
                            }

                            if (_new_file_path != "")
                                s_proc.add_result_stat(_new_file_path);

                            // Set once any result file passes through; this later permits deleting
                            // the inputs.
                            _op_was_run = true;
                        }
                        // The handle is cleared after the commit so finally does not roll back a
                        // committed transaction.
                        db_conn.commit_transaction(_db_tr);
                        _db_tr = null;

                        //результат Результат-ok
                        int fileDocMoved = move_files_to_result(DocFiles, DocFilesCopiedToFolder, DocFilesCreateMessages, sb_res_ok);
                        // Each call gets a source list with its parallel target and message lists,
                        // plus its own report builder, and returns the count reported as copied.
                        int fileUvMoved = move_files_to_result(UvFiles, UvFilesCopiedToFolder, UvFilesCreateMessages, sb_res_ok_uv);

                        string proc_report_220, proc_report_200, full_msg_600;
                        proc_report_220 = proc_report_200 = "";
                        // The text for the info event is captured before the totals and warnings
                        // below are appended.
                        full_msg_600 = sb_res_ok.ToString() + sb_res_ok_uv.ToString();
                        // Each report section gets its total, its per-type summary and its
                        // duplicate warnings only when it already has content.
                        if (sb_res_ok.Length > 0)
                        {

                            sb_res_ok.Append("\r\nСкопировано входных файлов по 550-П в папку назначения: " + fileDocMoved);
                            proc_report_200 = get_proc_report(_processed_docs_588, true);

                            string res2_txt = _Cb550In.get_double_warn_info_for_docs();
                            if (res2_txt != "")
                            {
                                sb_res_ok.Append("\r\n\r\nДополнительные замечания:\r\n");
                                sb_res_ok.Append(res2_txt);
                            }
                        }
                        if (sb_res_ok_uv.Length > 0)
                        {
                            sb_res_ok_uv.Append("\r\nСкопировано входных файлов по 550-П в папку назначения: " + fileUvMoved);
                            proc_report_220 = get_proc_report(_processed_docs_588, false);

                            string _warn_double_for_uv = _Cb550In.get_double_warn_info_for_uv();
                            if (_warn_double_for_uv != "")
                            {
                                sb_res_ok_uv.Append("\r\n\r\nПРЕДУПРЕЖДЕНИЯ:\r\n");
                                sb_res_ok_uv.Append(_warn_double_for_uv);
                            }
                        }

                        // Duplicate notifications go out before the success notification, which
                        // puts each section's per-type summary in front of it.
                        _Cb550In.sendNotifiesDoublesEvents();

                        //результат Результат-ok
                        _Cb550In.sendNotifyOk(proc_report_200 + sb_res_ok.ToString(), proc_report_220 + sb_res_ok_uv.ToString(), "");

                        //события
                        REvent _f_event = new REvent(ELogLevel.UA_LOG_INFO, ELogType.UA_LOGT_SYSTEM,
                            "Обработано входных файлов по 550-П:" + (DocFiles.Count + UvFiles.Count).ToString() +
                            ", Скопировано входных файлов по 550-П в папку назначения: " + (fileDocMoved + fileUvMoved).ToString(),
                            full_msg_600);
                        _f_event.set_context_params(context);
                        _f_event.log();
                    }
                    // Inputs are removed only after a productive run. With file backup enabled the
                    // recoverer's safe delete is used, otherwise File.Delete, and one deletion
                    // event lists all of them.
                    if (_op_was_run && flag_in_files_removed == true)
                    {
                        foreach (string f_name1 in _input_files)
                        {
                            if (context.get_rule_use_file_backup())
                            {
                                f_recvr.make_safe_delete(f_name1);
                            }
                            else
                            {
                                File.Delete(f_name1);
                            }
                        }
                        REventFileDel.REventFileDel_generate(_input_files, context, "");
                    }
                }
                catch (SystemException upd_ex)
                {
                    // Any SystemException voids the run, so the inputs are kept. The message is
                    // attached to the input files and recorded as the rule's error end result.
                    _op_was_run = false;
                    f_recvr.set_input_rule_files_reason_text(upd_ex.Message);
                    context.set_last_rule_end_res(RCWorkContext.ELastRuleEndRes.LAST_RULE_RES_WAS_ERROR, upd_ex.Message);
                }
                finally
                {
                    // Rejected-file errors and the context's runtime errors are logged whether or
                    // not the batch succeeded, then resources are released.
                    for (int cnt = 0; cnt < in_list_file_errs.Count; cnt++)
                        in_list_file_errs[cnt].log();

                    if (_Cb550In != null)
                    {
                        List<REventRuleFileError> in_list_file_errs2 = _Cb550In.get_runtime_errors(context, f_recvr);
                        for (int cnt = 0; cnt < in_list_file_errs2.Count; cnt++)
                            in_list_file_errs2[cnt].log();
                    }
                    // Still set only when the commit was not reached.
                    if (_db_tr != null)
                    {
                        db_conn.rollback_transaction(_db_tr, true);
                        _db_tr = null;
                    }
                    if (_sign_context != null)
                    {
                        _sign_context.close_all();
                        _sign_context = null;
                    }
                    if (_Cb550In != null)
                    {
                        _Cb550In.clear_tmp_files();
                    }

                }
            }
            else if (flag_may_block_process == true)
            {
                _op_was_run = false;
                // 'костыль' для указания причины завершения цикла как отсутствия файлов
                context.set_last_rule_end_res(RCWorkContext.ELastRuleEndRes.LAST_RULE_RES_NO_NEW_OP);
            }
            else
                _op_was_run = true;

            // end_op is reached on every path, including the empty-input ones, pairing with
            // reset_for_new_op at the start.
            s_proc.end_op();
            return _op_was_run;
        }// try_run()

    }// class RCRuleOperation550In
}
