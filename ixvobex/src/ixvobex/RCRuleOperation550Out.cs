/*
 * Runs one rule step that turns a list of input files into outgoing 550-P archives and also holds
 * the step's settings and editor logic. The constructor defines three inputs (a file-list mask, a
 * crypto sender contact and a send-mode string) plus a main and a backup result mask;
 * post_load_xml adds the mode to settings saved with only two inputs. try_run looks up the sender
 * and starts its crypto context. It loads every input into a Cb550OutContext and processes them
 * inside one database transaction. It then packs each result file as ZIP or ARJ, or hands it to
 * the EPVV transport, records its paths in s_550_files, commits, copies files to their
 * destinations, reports and, on success, deletes the inputs. The finally block always logs
 * collected errors, rolls back an unfinished transaction and closes the crypto context.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;

using Npgsql;

using cb_workflow;
using lkcb_workflow;
using epvv_workflow;

namespace ixvobex
{
    /// <summary>
    /// Specialises RCRuleOperation550 for the outgoing direction; all state used here comes from
    /// base-class fields filled by the constructor or loaded settings.
    /// </summary>
    class RCRuleOperation550Out : RCRuleOperation550
    {
        public RCRuleOperation550Out() : base()
        {
            op_name_idx = 29;
            op_info = @"550_OUT
обработка файлов по 550-П (639-П) для передачи
- Архива уведомлений ARH550P_nReg_nnnF_GGGGMMDD_nnn.arj
Входные параметры:
 параметр 1 - маска пути для забора архивов с уведомлениями.
    Тип:Файловый, список.
 параметр 2 - банк отправитель СКЗИ-абонент.
    Тип:Контакт
Результат:
    Тип:Файловый, список.
  путь назначения.";

            // try_run and init_controls read these inputs by index, so the order must stay: 0 is
            // the input file list, 1 is the sender contact code and 2 is the send-mode name.
            input_params = new RCOpArgDescriptor[3]; // список входных параметров
            input_params[0] = new RCOpArgDescriptor();
            input_params[0].arg_info = "Входной список файлов. Маска пути для забора файлов с именем ARH550P_nReg_nnnF_GGGGMMDD_nnn.arj ";
            input_params[0].arg_name = "Входной список файлов";
            input_params[0].arg_type = RCOpArgType.OP_ARG_TYPE_FILE;
            input_params[0].is_file_type = true;
            input_params[0].is_list = true;

            input_params[1] = new RCOpArgDescriptor();
            input_params[1].arg_info = "абонент-отправитель";
            input_params[1].arg_name = "Абонент-отправитель";
            input_params[1].arg_type = RCOpArgType.OP_ARG_TYPE_AB_CRYPT;
            input_params[1].is_file_type = false;
            input_params[1].is_list = false;

            input_params[2] = new RCOpArgDescriptor();
            input_params[2].arg_info = "Режим отправки";
            input_params[2].arg_name = "Режим отправки";
            input_params[2].arg_type = RCOpArgType.OP_ARG_TYPE_STRING;
            input_params[2].is_file_type = false;
            input_params[2].is_list = false;
            // The default mode is the SVK flow name, which is the only mode for which
            // save_from_controls_childs skips the EPVV node check.
            input_params[2].fill_param_value(EDocRFoivWorkFlowType.str_flow_name(EDocRFoivWorkFlowType.P5_RFOIV_WORKFLOW_TYPE_SVK));

            // For each packed file, try_run fills this mask and must get exactly one path back;
            // only that path's directory is used, and the directory must already exist.
            result = new RCOpArgDescriptor(); // результат выполнения
            result.arg_info = "Путь для файлов на отправку для транспорта (должен заканчиваться на '')";
            result.arg_name = "Пути файлов назначения - задайте маску пути выходных файлов для отправки";
            result.arg_type = RCOpArgType.OP_ARG_TYPE_FILE;
            result.is_list = true;

            result_secondary = new RCOpArgDescriptor();
            result_secondary.arg_info = "бэкап отправляемых файлов - маска пути для выгрузки файлов";
            result_secondary.arg_name = "бэкап файлов, маска пути для сохранения отправляемых файлов";
            result_secondary.arg_type = RCOpArgType.OP_ARG_TYPE_FILE;
            result_secondary.is_list = true;

            // With the first flag set, try_run deletes all input files once at least one output
            // succeeded. With the second set, an empty input list makes try_run return false with
            // LAST_RULE_RES_NO_NEW_OP instead of true.
            flag_in_files_removed = true;
            flag_may_block_process = true;
        }

        /// <summary>
        /// Upgrades settings loaded with fewer than three inputs by appending the send-mode input
        /// with the SVK default; arrays of three or more are left unchanged. It copies entries 0
        /// and 1, so it expects at least two loaded inputs.
        /// </summary>
        public override void post_load_xml()
        {
            int par_len = input_params.Length;
            if (par_len >= 3)
                return;
            RCOpArgDescriptor[] n_input_params = new RCOpArgDescriptor[3];
            n_input_params[0] = input_params[0];
            n_input_params[1] = input_params[1];
            if (par_len < 3)
            {
                n_input_params[2] = new RCOpArgDescriptor();
                n_input_params[2].arg_info = "Режим отправки";
                n_input_params[2].arg_name = "Режим отправки";
                n_input_params[2].arg_type = RCOpArgType.OP_ARG_TYPE_STRING;
                n_input_params[2].is_file_type = false;
                n_input_params[2].is_list = false;
                n_input_params[2].fill_param_value(EDocRFoivWorkFlowType.str_flow_name(EDocRFoivWorkFlowType.P5_RFOIV_WORKFLOW_TYPE_SVK));
            }
            input_params = n_input_params;
        }

        /// <summary>
        /// The new instance first gets the constructor defaults, then copy_base_class_params_from
        /// overwrites them with this instance's values.
        /// </summary>
        public override RCRuleOperationBase create_copy()
        {
            RCRuleOperation550Out obj = new RCRuleOperation550Out();
            obj.copy_base_class_params_from(this);
            return obj;
        }


        public override void init_controls(CFormRuleOpEdit op_form)
        {
            // The caption uses the operation's position in the rule.
            op_form.Text = get_sdt_form_capture(op_form.op_n_pos);
            op_form.init_base_geometry(0);
            // доп параметры
            op_form.fill_extra_params_panel();
            // входные параметры
            op_form.fill_input_agr_ctrl(input_params[0], 1, false, false, false, null, null);
            // Rows 1 to 3 show the three inputs in index order; only the mode row, built at 109,
            // gets the flow list as its choices.
            op_form.fill_input_agr_ctrl(input_params[1], 2, false, false, false, null, null);
            op_form.fill_input_agr_ctrl(input_params[2], 3, false, false, false, EDocRFoivWorkFlowType.get_st_flow_list(), null);
            // результат
            op_form.fill_result_panel(result);
            // The secondary panel holds the backup-path mask.
            op_form.fill_result_secondary_panel(result_secondary);
        }

        /// <summary>
        /// Проверяет активность узлов со служебным транспортом ЕПВВ, достаточное для отправки
        /// сообщений об обработке пакета.
        /// </summary>
        /// <param name="db">Соединение с базой</param>
        /// <param name="test_mode">Режим проверки - тестовый или рабочий</param>
        /// <param name="err_msg">Сообщение об ошибке</param>
        /// <returns></returns>
        public static bool check_out_nodes_active_for_epvv(PsDb db, bool test_mode, out string err_msg)
        {
            // Reports true only when the database has the transport-module schema and the account
            // map resolves both the flow and the notification account for outgoing transfers;
            // otherwise err_msg explains which part is missing.
            err_msg = "";
            if (!RCP5UpdaterTr.is_rc_tran_module_exists(db, false))
            {
                err_msg = "База данных не обновлена для работы с транспортным модулем!";
                return false;
            }

            // Reads the current account-map configuration from the local database settings.
            RCP5AccMapConfig cfg = new RCLocalDbConfig(db).get_current_p5_acc_map_config();

            bool is_acc_for_notification_absent = false;
            bool is_flow_absent = false;
            // Only the two out flags are checked here. test_mode selects whether the test or the
            // working setup is checked.
            cfg.get_node_id_for_otch_type(db,
                EDocP5TranType.P5_TRAN_RFOIV_OUT,
                out is_flow_absent,
                out is_acc_for_notification_absent, test_mode);

            if (is_acc_for_notification_absent || is_flow_absent)
            {
                err_msg = "Необходимо настроить учетные записи ВПБР-агента и(или) соответствие потокам RCollector и ВПБР-агента!";
                return false;
            }
            return true;
        }

        public override bool save_from_controls_childs(CFormRuleOpEdit op_form, byte func1, byte func2, byte func3, PsDb db_conn, RCRule p_rule)
        {
            // Any mode other than SVK needs working EPVV nodes. EPVV_TEST checks the test setup
            // and every other non-SVK value checks the working setup. On failure the error is
            // shown and false is returned.
            if(input_params[2].get_filled_text()!= EDocRFoivWorkFlowType.str_flow_name(EDocRFoivWorkFlowType.P5_RFOIV_WORKFLOW_TYPE_SVK))
            {
                bool test_mode = false;
                if (input_params[2].get_filled_text() == EDocRFoivWorkFlowType.str_flow_name(EDocRFoivWorkFlowType.P5_RFOIV_WORKFLOW_TYPE_EPVV_TEST))
                    test_mode = true;
                string err_msg = "";
                if (!check_out_nodes_active_for_epvv(db_conn, test_mode, out err_msg))
                {
                    base_utils.ShowErrorMessage(err_msg);
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Produces the outgoing file for one processed source in one of two ways: for EPVV it zips
        /// the source and queues it on the transport, otherwise it writes a ZIP or ARJ archive. In
        /// the B2B path the result is true or an exception; only the EPVV send can return false.
        /// </summary>
        private bool packFile4Send(RCWorkContext context, PsDb db_conn, RCFileRecoverer f_recvr,
            RCFns550TempFile sourceFile, string outFileName, string st_ko_numb4, string st_fil_numb4, 
            uint epvv_mode, out string err_txt)
        {
            err_txt = "";
            bool res = false;
            List<string> in_files = new List<string>();
            in_files.Add(sourceFile.real_file_path);


            // epvv_mode is the uint parsed from the mode input; any non-zero value takes the EPVV
            // branch.
            if (epvv_mode != 0 /* не В2В обмен */)
            {
                // операция EPVV - упаковка файла сообщения в архив и отправка на транспорт ЕПВВ

                string _name = Path.GetFileName(sourceFile.real_file_path);
                // The size of the unpacked source is measured before zipping and travels with the
                // archive as internal_size.
                long internal_size = file_utils.get_file_size(sourceFile.real_file_path, true, false);

                // --- Шаг 0 - Упаковка файла в ZIP архив
                if (!RCRFoivFactory.make_out_zip_file(sourceFile.real_file_path, outFileName, out err_txt))
                {
                    // SystemException is caught by try_run, which ends the whole run as an error
                    // and rolls back the open transaction.
                    throw new SystemException(err_txt);
                }

                // --- Шаг 3 - Поместить в очередь узла ZIP-файл отчета для отправки на транспортном уровне, 
                // связав конкретный файл с его содержимым

                RCRFoivExArchInfo rFoivExArchInfo = new RCRFoivExArchInfo();
                rFoivExArchInfo.chapter_type = new EnRFoivCharterType("wz");
                rFoivExArchInfo.enclosed_arch_fname = _name;
                rFoivExArchInfo.internal_size = internal_size;
                // Only the EPVV_TEST mode marks the queued archive as a test one.
                if (epvv_mode == EDocRFoivWorkFlowType.P5_RFOIV_WORKFLOW_TYPE_EPVV_TEST)
                    rFoivExArchInfo.is_test = true;

                string log_msg = "";
                // The two strings passed here are the short names that try_run got from
                // createOutArjName.
                res = RCRFoivFactory.send_rfoiv_vpbr(
                    db_conn,
                    outFileName, //имя файла сообщения
                    rFoivExArchInfo,
                    st_ko_numb4,
                    st_fil_numb4, //номер филиала отправителя, 4 символа
                    epvv_mode, //режим отправки
                    out log_msg);
                // The send outcome picks the log level only; a failed send is not thrown, so
                // try_run just skips this file.
                if (res)
                {
                    new REventContext(context, log_msg, log_msg).log();
                }
                else
                {
                    new REventContext(context, ELogLevel.UA_LOG_ERROR, log_msg).log();
                }
                 return res;
            }

            // обычная операция - В2В
            {
                // The extension is compared in lower case, so "out.ZIP" also gives ".zip" and
                // produces a ZIP; any other extension produces an ARJ.
                if (Path.GetExtension(outFileName).ToLower() == ".zip")
                {
                    // заменено на zip-файлы
                    if (!RCRFoivFactory.make_out_zip_file(sourceFile.real_file_path, outFileName, out err_txt))
                    {
                        throw new SystemException(err_txt);
                    }
                    new REventFARJOp(context, this, in_files, outFileName, null).log();
                    return true;
                }

                if (CRMyArj.ArjFiles(in_files, outFileName, out err_txt))
                {
                    new REventFARJOp(context, this, in_files, outFileName, null).log();
                    res = true;
                }
                else
                {
                    // ARJ failure is logged against the source file before throwing, so the run
                    // also ends as an error.
                    new REventRuleFileError(f_recvr, context, err_txt, in_files).log();
                    throw new SystemException(err_txt);
                }
                return res;
            }
        }

        /// <summary>
        /// Пытается запустить операцию на выполнение.
        /// </summary>
        /// <param name="сontext"> Контекст выполнения.</param>
        /// <param name="s_proc"> Связанный обработчик строк, имеющий состояние из прошлого выполнения операции.</param>
        /// <param name="f_recvr"> Обработка и транспортировка файлов.</param>
        /// <param name="is_background_mode"> Режим исполнения - с обработкой нотификаций, возможно, закрывающих поток или в спящем режиме (мониторинг).</param>
        /// <returns>true - успешное выполнение операции, false - сбой или отсутствие новых файлов для операции, продолжение дальнейшего исполнения правила невозможно,
        /// RCWorkContext.last_op_success или RCWorkContext.last_op_empty.</returns>
        public override bool try_run(RCWorkContext context, RCStrProcessor s_proc, RCFileRecoverer f_recvr, bool is_background_mode)
        {
            // The result starts false and becomes true only when at least one file is fully
            // handled or, with blocking off, when there is no input.
            bool res = false;
            // The runtime values for the inputs are filled here, so the file list read from
            // input_params[0] below depends on this call coming first.
            s_proc.reset_for_new_op();
            s_proc.fill_input_runtime_values(input_params, get_op_name(),
                flag_in_files_removed, flag_may_block_process, f_recvr);

            string err_txt;

            RCfData f_data = context.get_f_data();
            PsDb db_conn = context.get_db_con();
            RCSignaContext sc_context = null;

            // A missing sender is not rejected yet; the exception is thrown inside the try so the
            // error is recorded through the catch block.
            RCSignaContact banker_ko = f_data.get_scontact_by_strcode(input_params[1].get_filled_text());
            if (banker_ko != null)
            {
                banker_ko.cache_s_conf(f_data);
            }

            // One parsed mode value drives both Cb550OutContext and packFile4Send.
            uint epvv_mode = EDocRFoivWorkFlowType.str_to_uint(input_params[2].get_filled_text());

            string[] in_file_names = null;
            input_params[0].get_rt_values(out in_file_names);
            // The goto skips the try/finally entirely, so no crypto context or transaction exists
            // yet, but end_op still runs at END_LABEL.
            if (in_file_names == null || in_file_names.Length == 0)
            {
                // файлов нет для обработки, рутину можно остановить
                if (flag_may_block_process)
                {
                    res = false;
                    context.set_last_rule_end_res(RCWorkContext.ELastRuleEndRes.LAST_RULE_RES_NO_NEW_OP);
                }
                else
                {
                    res = true;
                }
                goto END_LABEL;
            }

            // соберем ошибки времени выполнения для общего отчета
            List<REventRuleFileError> doubles_err_list = new List<REventRuleFileError>();


            NpgsqlTransaction n_tran = null;
            // Every counted document type is preset to zero because the ++ at 389 reads the key
            // first. A type outside these six throws KeyNotFoundException, a SystemException,
            // which ends the run as an error.
            SortedList<EDoc550Type, int> fns_doc_counts
                = new SortedList<EDoc550Type, int>();
            fns_doc_counts.Add(EDoc550Type.DOC_TYPE_550_DOC_IN, 0);
            fns_doc_counts.Add(EDoc550Type.DOC_TYPE_550_UV_IN, 0);
            fns_doc_counts.Add(EDoc550Type.DOC_TYPE_550_UV_OUT, 0);
            fns_doc_counts.Add(EDoc550Type.DOC_TYPE_550_TRANSP_FILE_IN, 0);
            fns_doc_counts.Add(EDoc550Type.DOC_TYPE_550_TRANSP_FILE_OUT, 0);
            fns_doc_counts.Add(EDoc550Type.DOC_TYPE_NOT_SET, 0);

            Cb550OutContext fns_ctx = null;
            try
            {
                StringBuilder sb_source_files_info = new StringBuilder();
                if (banker_ko == null)
                {
                    throw new SystemException("Не удаётся идентифицировать отправителя в имеющихся СКЗИ.");
                }

                // The configuration was cached on the contact just above.
                RCSignaConf s_conf = banker_ko.get_s_conf_ptr();
                if (s_conf == null)
                    throw new SystemException("RCRuleOperation550Out.try_run - NULL pointer SC-conf");

                // Инициализация СКЗИ
                sc_context = new RCSignaContext();
                // A failed init fills err_txt, which ends the run as an error.
                sc_context.init_sign_local(s_conf, out err_txt);
                if (!String.IsNullOrEmpty(err_txt))
                    throw new SystemException(err_txt);

                // The success count goes up once the crypto context is ready, before any file is
                // processed.
                context.inc_succ_op_count();
                context.flush_virtual_events();

                
                fns_ctx = new Cb550OutContext(db_conn, TrGlobal.ProgDataAppDir, 
                    context, epvv_mode);

                // --- прочитать и подготовить файлы пакетов
                // выполнить преобразование файлов,
                // добавить CbDoc550OpData
                for (int loc_ind = 0; loc_ind < in_file_names.Length; loc_ind++)
                {
                    //--- проверка строк валидности перед выполением
                    string in_file_name = in_file_names[loc_ind];
                    // A rejected input does not stop the run; its error is kept and logged in
                    // finally, and the loop index goes with each accepted file.
                    if (!fns_ctx.add_source_file(in_file_name, out err_txt, loc_ind))
                    {
                        // общий лог сформируем в конце
                        // добавить файл в лог ошибок выполнения
                        REventRuleFileError rt_log = new REventRuleFileError(f_recvr, context, err_txt, in_file_name);
                        doubles_err_list.Add(rt_log);
                    }
                }

                // If no file was accepted, no transaction is opened and res stays false, so the
                // input files are kept.
                if (fns_ctx.getSourceFilesCount() > 0)
                {
                    // Начинаем транзакцию отправки
                    n_tran = db_conn.begin_transaction();

                    // обработать каждый документ - CbDoc550OpData
                    // и обработать все вложения - CbEnc550OpData
                    List<CbDocEvtParams> virt_events;
                    // processFile is repeated until it returns false, and the transaction opened
                    // just before covers all of this processing and the path updates below.
                    while(fns_ctx.processFile(sc_context, banker_ko, out virt_events))
                    {
                        // если обработан файл - выдаем сообщения
                        // проверить, есть ли виртуальные сообщения и вывести их в лог
                        if (virt_events.Count > 0)
                        {
                            new REventFnsFileOut(context, this, virt_events).log();
                        }
                    }

                    // запакуем или уложим в папку файлы для транспорта   
                    RCFns550TempFile tmp_file;
                    string[] lst_files = null;
                    List<string> lst_files_4_met_info = new List<string>();
                    List<string> lst_files_4_rename = new List<string>();
                    List<string> lst_file_info = new List<string>();
                    while (fns_ctx.get_next_file_to_result(out tmp_file))
                    {
                        // --- Шаг 1 - Упаковка файла в архив
                        string out_file_short = "";
                        string out_file_short_since27 = "";
                        // The two short strings returned here are passed to packFile4Send as its
                        // st_ko_numb4 and st_fil_numb4 arguments.
                        string out_full_file_name = fns_ctx.createOutArjName(tmp_file.real_file_path, 
                            out out_file_short, out out_file_short_since27); // имя упакованного файла с путем
                        if (!packFile4Send(context, db_conn, f_recvr, tmp_file, out_full_file_name, out_file_short,
                            out_file_short_since27, epvv_mode, out err_txt))
                        {
                            // A failed EPVV send skips counting, path updates and result filling
                            // for this file only; the other files continue.
                            continue;
                        }

                        Fns550DocRequistes req_out = tmp_file._rt_db_reqs;
                        string short_f_name = Path.GetFileName(out_full_file_name);
                        // The counter of this document's type grows by one, e.g. a first
                        // DOC_TYPE_550_UV_OUT goes from 0 to 1.
                        fns_doc_counts[req_out.doc_type]++;
                                            
                        // --- Шаг 2 - Добавить информацию по операции в подобный атрибуту дерева формат
                        string root_doc_name = req_out.root_doc_name;
                        // With no root name recorded, an ARJ short name supplies it: "abc.arj"
                        // becomes ".ARJ" in upper case, so the root name is "abc". Other
                        // extensions leave it empty.
                        if (String.IsNullOrEmpty(root_doc_name)
                            && !String.IsNullOrEmpty(req_out.short_file_name))
                        {
                            // проверим расширение
                            if (Path.GetExtension(req_out.short_file_name).ToUpper() == ".ARJ")
                            {
                                // корневой документ (библиотека CRArj) в формате ARJ
                                root_doc_name = Path.GetFileNameWithoutExtension(req_out.short_file_name);
                            }
                        }

                        // The packed file's short name, root date and root name feed the result
                        // mask with STR_PROC_TYPE_N_ON_X at index 0.
                        RCRuntimeStore[] rt_store_req = new RCRuntimeStore[]
                                { new RCRuntimeStore(short_f_name, "",
                                    "", req_out.root_doc_date, root_doc_name) };
                        s_proc.fill_res_value(result,
                                RCStrProcessor.EnStrProcType.STR_PROC_TYPE_N_ON_X, 0, rt_store_req[0]);
                        result.get_rt_values(out lst_files);
                        // Anything other than exactly one generated path throws, which aborts the
                        // run and rolls back.
                        if (lst_files.Length != 1)
                        {
                            throw new SystemException("Внутрення ошибка выполнения правила");
                        }
                        string result_file_path = lst_files[0];

                        // проверка для строк переноса - заранее указанный каталог
                        string directory_name = file_utils.get_directory_name(result_file_path);
                        // A missing output folder also aborts the whole run, including files
                        // already handled in this transaction.
                        if (!System.IO.Directory.Exists(directory_name))
                            throw new SystemException("Путь для выгрузки файлов не найден (проверьте папку выгрузки): '" + 
                                directory_name + "'");

                        // These three lists are filled together, so equal indexes refer to one
                        // file: packed path, destination path and log text.
                        lst_files_4_met_info.Add(out_full_file_name);
                        // The destination keeps the packed file's own short name; only the
                        // directory comes from the result mask.
                        string RC_file_path = Path.Combine(directory_name, short_f_name);
                        lst_files_4_rename.Add(RC_file_path);
                        StringBuilder sb_file_log = new StringBuilder(
                                "Обработан " + req_out.str_doc_req + " '" + req_out.short_file_name + "'");
                        sb_file_log.Append("\r\n    - Запакован в архив: " + short_f_name);
                        sb_file_log.Append("\r\n    - Выгружен в папку: " + directory_name);
                        fns_ctx.addFileInfo2Buffer(tmp_file, sb_file_log);
                        lst_file_info.Add(sb_file_log.ToString());

                        // обновляем пути для выгрузки
                        db_conn.do_command_query_par(
                            @"UPDATE s_550_files SET f_path = :param01 WHERE file_id=" + req_out.get_db_id().ToString(),
                            new string[] { Path.GetDirectoryName(RC_file_path) }, true, true);

                        // для резервной копии входного файла нам нужен импортер
                        string full_reserv_file_name;
                        // Just before this, the row's f_path is set to the destination directory.
                        // The id is appended to the SQL and the path is bound as a parameter.
                        // f_path_reserv is written only when a backup copy of the input was made.
                        if (createInputFileReserveCopy(s_proc, rt_store_req[0],
                            in_file_names, tmp_file.out_file_short, out full_reserv_file_name))
                        {
                            db_conn.do_command_query_par(
                                    @"UPDATE s_550_files SET f_path_reserv = :param01 where file_id=" + req_out.get_db_id().ToString(),
                                    new string[] { Path.GetDirectoryName(full_reserv_file_name) }, true, false);
                        }

                        // сформировать статистику в корень файла, берем все проверенные пути файлов - для отчета по работе правила
                        s_proc.add_result_stat(RC_file_path);
                        // res marks that at least one file reached this point.
                        res = true;
                    }



                    // --- Шаг 4 - Завершение транзакции отправки - END Вложения и документы
                    db_conn.commit_transaction(n_tran);
                    // The commit happens before the copy, so the recorded paths stay committed
                    // even if later steps throw; clearing n_tran keeps finally from rolling it
                    // back.
                    n_tran = null;

                    // Копируем файлы в назначенные места
                    int copied_files = copy_files_to_result(lst_files_4_met_info, lst_files_4_rename, lst_file_info, sb_source_files_info);
      
                    
                    // Builds the per-type counts into the report text that opens the summary.
                    string doc_counts_s = get_proc_report(fns_doc_counts, false);
                        
                    // отчет общий
                    string XML_short_info
                        = String.Format(@"Скопировано исходящих файлов по 550-П в папку назначения: {0}.",
                    copied_files.ToString());

                    // выдаем предупреждения / ошибки параллельножа - уведомления и документы на проверке
                    fns_ctx.sendNotifiesDoublesEvents();

                    // отправим извещение об успешной отправке файла
                    string warn_summary_string
                        = doc_counts_s + sb_source_files_info.ToString() + "\r\n" + XML_short_info;
                        
                    // проверка на дубли
                    string dubl_w_text = fns_ctx.get_double_warn_info_for_uv();
                    if (dubl_w_text != "")
                    {
                        warn_summary_string += "\r\n\r\nПРЕДУПРЕЖДЕНИЯ:\r\n";
                        warn_summary_string += dubl_w_text;
                    }
                            
                    // The summary holds counts, source info and copy totals, with duplicate
                    // warnings appended only when there are any.
                    fns_ctx.sendNotifyOk("", "", warn_summary_string);

                    //--- пишем итог
                    new REvent(ELogLevel.UA_LOG_INFO, ELogType.UA_LOGT_SYSTEM, "Обработано исходящих файлов по 550-П:" + 
                        lst_files_4_met_info.Count.ToString() 
                        + @", " + XML_short_info, sb_source_files_info.ToString()).set_context_params(context).log();
                }


                // --- Шаг 5 - Удаление исходных файлов
                if (res && flag_in_files_removed)
                {
                    // Only when res is true and input removal is enabled; every input name is
                    // deleted, including files that add_source_file rejected. Safe delete is used
                    // when the rule has file backup enabled, plain deletion otherwise.
                    foreach (string strIn1 in in_file_names)
                    {
                        if (context.get_rule_use_file_backup())
                        {
                            f_recvr.make_safe_delete(strIn1);
                        }
                        else
                        {
                            File.Delete(strIn1);
                        }
                    }
                    // нотификация об удалении файлов
                    REventFileDel.REventFileDel_generate(in_file_names, context);
                }
                // --- Шаг 5 - Удаление исходных файлов - END

                // Удаляем временные файлы
                fns_ctx.clear_tmp_files();
            }
            catch (SystemException ex)
            {
                // Any SystemException from the steps above lands here; the message is attached to
                // the input files and recorded as the rule's error result.
                res = false;
                f_recvr.set_input_rule_files_reason_text(ex.Message);
                context.set_last_rule_end_res
                    (RCWorkContext.ELastRuleEndRes.LAST_RULE_RES_WAS_ERROR, ex.Message);
            }
            finally
            {
                // закрываем лог ошибок
                for (int pk = 0; pk < doubles_err_list.Count; pk++)
                {
                    // Errors collected while adding files are logged whether the run succeeded or
                    // failed.
                    doubles_err_list[pk].log();
                }

                if (fns_ctx != null)
                {
                    // генерация ошибок - ошибка в обработке файла
                    List<REventRuleFileError> ctx_er_list = fns_ctx.get_runtime_errors(context, f_recvr);
                    for (int pk = 0; pk < ctx_er_list.Count; pk++)
                    {
                        ctx_er_list[pk].log();
                    }
                }

                // Откатываем незавершенную транзакцию
                if (n_tran != null)
                {
                    // n_tran is still set only if an exception happened between opening the
                    // transaction and the commit.
                    db_conn.rollback_transaction(n_tran);
                    n_tran = null;
                }

                // закрываем соединения с СКЗИ
                if (sc_context != null)
                {
                    // The crypto context is closed on every path that reached the try.
                    sc_context.close_all();
                    sc_context = null;
                }
            }
        // Reached both after the try/finally and straight from the empty-input case.
        END_LABEL:
            s_proc.end_op();
            return res;
        }
    }
}
