/*
 * A rule operation that processes incoming 1459 exchange files. The constructor defines three
 * inputs and two result paths. Settings persist through get_xml_child_elems and
 * load_xml_process_child_elem, and post_load_xml upgrades older layouts. init_controls and
 * save_from_controls_childs drive the editing form. check_after_select gates use on the configured
 * key. try_run does the work by picking one path: completed delta archives, listed input files, a
 * time-sliced upload that continues a user request, or scheduled auto-generation when there is
 * nothing to do. The static in_saved_context is shared by every instance, so an unfinished upload
 * carries over from one try_run call to the next.
 */
using System;
using System.Collections.Generic;
using System.IO;

using System.IO.Compression;


using System.ServiceProcess;


namespace ixvobex
{
    internal class RCRuleOperation1459In : RCRuleOperationBase
    {


        /// <summary>
        /// Индекс имени операции в общем списке
        /// </summary>
        public const int OP_NAME_INDEX = 30;

        //для того что бы иметь локальную область между обработкой файлов.
        /// <summary>
        /// Сохраенный контекст, если был вызов операции с не полным пакетом файлов.
        /// </summary>
        static cb_workflow.Cb1459InContextUpload in_saved_context = null;


        //параметры операции
        /// <summary>
        /// Режим приема 1459, для совместимости с дельта
        /// </summary>
        protected bool delta_mode;

        /// <summary>
        /// Добавлять в папку результата приема подтверждений
        /// </summary>
        protected bool save_uv_to_res_dir;

        /// <summary>
        /// Пробовать создавать новый цикл импорта 1459 - при каждом вызове авторасширения криптоконтекста
        /// </summary>
        protected bool auto_gen_mode;

        public RCRuleOperation1459In()
        {
            op_name_idx = OP_NAME_INDEX;
            op_info = "1459_IN\r\n - обработка файлов по 1459 на прием\r\nВходные параметры:\r\n параметр 1 - список файлов.\r\n    Тип:Файловый, список.\r\n параметр 2 - банк получатель СКЗИ-абонент.\r\n    Тип:Контакт\r\nРезультат:\r\n    Тип:Файловый, список.\r\n  путь назначения. задаётся\r\n  через <RES_NAME>,<RES_EXT>";
            //1).задать число параметров
            this.input_params = new RCOpArgDescriptor[3];
            //2).создать  экземпляры параметров операции
            this.input_params[0] = new RCOpArgDescriptor();
            // The first input is a file mask list. In delta mode with no matched files, its text
            // is also passed to the archive scanner as the directory to search.
            this.input_params[0].arg_info = "входной список файлов. (маска)";
            this.input_params[0].arg_name = "Входной список файлов";
            this.input_params[0].arg_type = RCOpArgType.OP_ARG_TYPE_FILE;
            ((RCOpArgDescriptor)input_params[0]).is_file_type = true;
            ((RCOpArgDescriptor)input_params[0]).is_list = true;
            //
            this.input_params[1] = new RCOpArgDescriptor();
            this.input_params[1].arg_info = "абонент-получатель";
            this.input_params[1].arg_name = "абонент-получатель";
            this.input_params[1].arg_type = RCOpArgType.OP_ARG_TYPE_AB_CRYPT;
            ((RCOpArgDescriptor)input_params[1]).is_file_type = false;
            ((RCOpArgDescriptor)input_params[1]).is_list = false;

            //СВК или УОИ
            this.input_params[2] = new RCOpArgDescriptor();
            // Holds a flow name. Name 0 is the default, and save_from_controls_childs and try_run
            // treat any other name as a restricted mode.
            this.input_params[2].arg_info = "Режим приема";
            this.input_params[2].arg_name = "Режим приема";
            this.input_params[2].arg_type = RCOpArgType.OP_ARG_TYPE_STRING;
            ((RCOpArgDescriptor)input_params[2]).is_file_type = false;
            ((RCOpArgDescriptor)input_params[2]).is_list = false;
            ((RCOpArgDescriptor)input_params[2]).fill_param_value(lkcb_workflow.EDocRFoivWorkFlowType.str_flow_name(0));

            //результат работы
            this.result = new RCOpArgDescriptor();
            this.result.arg_info = "Путь выгрузки файлов деклараций для последующей загрузки в АБС банка";
            this.result.arg_name = "Путь выгрузки файлов деклараций";
            this.result.arg_type = RCOpArgType.OP_ARG_TYPE_FILE;
            this.result.is_list = true;
            //дополнительный выход - для ФТС документов 
            //в случае, когда разрешается делать сразу загрузку в АБС банка, но так же такие файлы сохраняются в отдельный каталог на диск
            this.result_secondary = new RCOpArgDescriptor();
            this.result_secondary.arg_info = "Путь выгрузки файлов стат. форм  для последующей загрузки в АБС банка";
            this.result_secondary.arg_name = "Путь выгрузки файлов стат. форм";
            this.result_secondary.arg_type = RCOpArgType.OP_ARG_TYPE_FILE;
            this.result_secondary.is_list = true;


            // These flags match the constant true returned by is_RO_flag_may_block_process and
            // is_RO_flag_in_files_removed, and they are passed to fill_input_runtime_values in
            // try_run.
            flag_in_files_removed = true;
            flag_may_block_process = true;

        }

        public override void post_load_xml()
        {
            //преобразование более старых версий
            if (this.input_params.Length < 3) //если старый файл - добавить входную строку для ФТС по 1459 - прием по которой проводить обработку
            {
                RCOpArgDescriptor[] new_params = new RCOpArgDescriptor[3];
                new_params[0] = input_params[0];
                new_params[1] = input_params[1];
                //СВК или НеСВК
                new_params[2] = new RCOpArgDescriptor();
                new_params[2].arg_info = "Режим приема";
                new_params[2].arg_name = "Режим приема";
                new_params[2].arg_type = RCOpArgType.OP_ARG_TYPE_STRING;
                ((RCOpArgDescriptor)new_params[2]).is_file_type = false;
                ((RCOpArgDescriptor)new_params[2]).is_list = false;
                ((RCOpArgDescriptor)new_params[2]).fill_param_value(lkcb_workflow.EDocRFoivWorkFlowType.str_flow_name(0));


                this.input_params = new_params;
            }
        }
        /// <summary>
        /// флаг говорит может операция остановить работу по обработке входных файлов 
        /// т.к. операция обмена взаимодействует с интернет узлами.
        /// чтоб не тормозить по очереди все правила - делать это раздельно в worklog
        /// </summary>
        /// <returns></returns>
        public override bool is_RO_flag_may_block_process()
        {
            return true;
        }
        /// <summary>
        /// операция удаляет входные файлы? (нет?) - значит след операции будут выполняться ещё раз
        /// на тех же файлах - что нехорошо.
        /// т.к. этого нельзя допускать для такой операции
        /// то делаеться помета для рабочего лога
        /// </summary>
        /// <returns></returns>
        public override bool is_RO_flag_in_files_removed()
        {
            return true;
        }
        /// <summary>
        /// Создать копию текущего объекта
        /// </summary>
        /// <returns></returns>
        public override RCRuleOperationBase create_copy()
        {
            // The copy starts from a fresh constructor, takes the base parameters and the three
            // checkbox settings, and shares the static saved context with every other instance.
            RCRuleOperation1459In n_obj = new RCRuleOperation1459In();
            n_obj.copy_base_class_params_from(this);
            n_obj.delta_mode = delta_mode;
            n_obj.save_uv_to_res_dir = save_uv_to_res_dir;
            n_obj.auto_gen_mode = auto_gen_mode;
            return n_obj;
        }

        public override void init_controls(CFormRuleOpEdit op_form)
        {
            op_form.Text = get_sdt_form_capture(op_form.op_n_pos);
            op_form.init_base_geometry(0);
            op_form.fill_extra_params_panel();
            op_form.fill_input_agr_ctrl((RCOpArgDescriptor)input_params[0], 1, false, false, false, null, null);
            op_form.fill_input_agr_ctrl((RCOpArgDescriptor)input_params[1], 2, false, false, false);
            //УОИ или НеУОИ, он же СВК
            op_form.fill_input_agr_ctrl((RCOpArgDescriptor)input_params[2], 3, false, false, false, lkcb_workflow.EDocRFoivWorkFlowType.get_st_flow_list());


            // Checkbox slots 3, 5 and 7 must match the slots read back by get_input_cb in
            // save_from_controls_childs.
            op_form.fill_input_cb(3, "Режим совместимости Дельта", this.delta_mode, true);

            op_form.fill_input_cb(5, "Автоматическая выгрузка входящих архивов", this.auto_gen_mode, true);

            op_form.fill_input_cb(7, "Выгружать в папку результата уведомления о приеме KESDT/SF файлов", this.save_uv_to_res_dir, true);

            op_form.fill_result_panel((RCOpArgDescriptor)result);
            op_form.fill_result_secondary_panel((RCOpArgDescriptor)result_secondary);
        }
        /// <summary>
        /// Дополнительные параметры генерируемого описания операции в формате XML
        /// </summary>
        /// <param name="elem_name"></param>
        /// <param name="elem_val"></param>
        public override void load_xml_process_child_elem(string elem_name, string elem_val)
        {
            // Blank values leave the field at its current value. bool.Parse accepts the True and
            // False text written by get_xml_child_elems, and in any letter case.
            if (elem_name == "delta_mode" && elem_val.Trim() != "")
                this.delta_mode = bool.Parse(elem_val.Trim());

            if (elem_name == "auto_gen_mode" && elem_val.Trim() != "")
                this.auto_gen_mode = bool.Parse(elem_val.Trim());

            if (elem_name == "save_uv_to_res_dir" && elem_val.Trim() != "")
                this.save_uv_to_res_dir = bool.Parse(elem_val.Trim());

        }

        public override string get_xml_child_elems()
        {
            string res_xml = "<delta_mode>" + this.delta_mode.ToString() + "</delta_mode>\r\n";
            res_xml += "<auto_gen_mode>" + this.auto_gen_mode.ToString() + "</auto_gen_mode>\r\n";
            res_xml += "<save_uv_to_res_dir>" + this.save_uv_to_res_dir.ToString() + "</save_uv_to_res_dir>\r\n";
            return res_xml;
        }

        public override bool save_from_controls_childs(CFormRuleOpEdit op_form, byte func1, byte func2, byte func3, PsDb db_conn, RCRule p_rule)
        {
            // The checkboxes are copied into the fields before validation, so a false return still
            // leaves them updated.
            op_form.get_input_cb(3, ref this.delta_mode);
            op_form.get_input_cb(5, ref this.auto_gen_mode);
            op_form.get_input_cb(7, ref this.save_uv_to_res_dir);

            // Any receive mode other than flow name 0 cannot be combined with delta mode. Flow
            // name 2 sets is_min_own_charter. The rules for the mode are then checked and updated
            // in the database, and a failure shows its message and blocks the save.
            if (this.input_params[2].get_filled_text() != lkcb_workflow.EDocRFoivWorkFlowType.str_flow_name(0)) //не полный режим, отличный от СВК
            {
                if (this.delta_mode) //а в параметрах запуск указан на режим дельта - проблема
                {
                    base_utils.ShowErrorMessage("Режим приема, отличный от \"СВК\" и \"режим совместимости Дельта\" - нельзя использовать одновременно!");
                    return false;
                }
                bool is_min_own_charter = false;
                if (this.input_params[2].get_filled_text() == lkcb_workflow.EDocRFoivWorkFlowType.str_flow_name(2)) //выставлен в минимальном режиме не на СВК
                    is_min_own_charter = true;

                string loc_err = "";
                if (!epvv_workflow.RCRFoivFactory.check_and_update_in_rules_for_rfoiv(db_conn, new epvv_workflow.EnRFoivCharterType("sz"), is_min_own_charter, out loc_err))
                {
                    base_utils.ShowErrorMessage(loc_err);
                    return false;
                }
            }


            return true;
        }

        public override bool check_after_select(out string err_msg, PsDb db)
        {
            err_msg = "";
            // Starts as unsupported. It is cleared only when the key decodes with bit 6 of its
            // mode byte set. A CRC mismatch between LicensedTo and the key data, or a current time
            // at or past the key's end date, sets it again. A null db or an empty key leaves it
            // set, so selection fails with the message below.
            bool not_netitigr_lic = true;
            if (db != null)
            {
                RCAuthConfig conf_a = new RCLocalDbConfig(db).get_current_auth_config();
                if (conf_a.EncodedKey != "")
                {
                    byte[] coded_data_from_key ;
                    DateTime edt;
                    Byte crkey_mode;
                    if (CRAuthModel.decode_key(conf_a.EncodedKey, out coded_data_from_key, out edt, out crkey_mode))
                    {
                        if ((crkey_mode & (1<<6)) > 0)//бит -включить
                        {
                            not_netitigr_lic = false;
                        }
                    }
                    byte[] calc_crc4lic;
                    CRAuthModel.my_crc32(conf_a.LicensedTo, out calc_crc4lic);
                    if (!CRAuthModel.compare_crc(calc_crc4lic, coded_data_from_key)) //таки другая лицензия на ключе.
                        not_netitigr_lic = true;
                    if (DateTime.Now >= edt)
                        not_netitigr_lic = true;

                }
            }
            if (not_netitigr_lic)
            {
                err_msg = "Не поддерживается для данного типа лицензии";
                return false;
            }

            return true;
        }

        public override bool try_run(RCWorkContext context, RCStrProcessor s_proc, RCFileRecoverer f_recvr, bool is_background_mode)
        {
            bool res = false;
            // reset_for_new_op pairs with end_op at the end of the method, which every path that
            // returns normally reaches.
            s_proc.reset_for_new_op();

            //сохраненный контекст, который давно не выполнялся - сбросить
            if (in_saved_context != null)
            {
                // A saved upload idle longer than the configured lifetime is dropped. For example,
                // with a 30-minute lifetime and a last operation 45 minutes ago, the context is
                // cleared and a trace event is written.
                TimeSpan ctx_idle = DateTime.Now - in_saved_context._rt_last_operation_time;
                if (ctx_idle.TotalMinutes > RCWorkBalancing.get_context_max_lifetime_min())
                {
                    in_saved_context = null;
                    new REventTraceDisk("Контекст, который ранее выполнялся - устарел и приостановлен!");
                }
            }

            RCUserReq req_for_db = null;
            PsDb db_conn = context.get_db_con();
            


            if (in_saved_context == null)
            {
                // A pending user request is fetched only when no upload is being continued, so a
                // saved context takes priority over new requests.
                req_for_db = context.get_last_user_req(RCUserReqType.RC_USER_REQ_1459_TO_ABS);
            }



            string[] in_files = null;
            RCFileEnumerator f_moves = null;
            // The enumerator defaults to the 1459 file enumerator. A non-zero receive mode outside
            // delta mode swaps in the directory enumerator, whose last argument is true only for
            // mode 2.
            f_moves = new cb_workflow.Cb1459InFileEnumerator(this.delta_mode);
            uint workflow_type = lkcb_workflow.EDocRFoivWorkFlowType.str_to_uint(input_params[2].get_filled_text());
            if (workflow_type != 0 && (!delta_mode)) //не полный режим и режим обработки НЕ Дельта
            {
                if (workflow_type == 2) //это минус по своему уставу
                    f_moves = new RFoivInDirEnumerator(db_conn, new epvv_workflow.EnRFoivCharterType("sz"), true);
                else
                    f_moves = new RFoivInDirEnumerator(db_conn, new epvv_workflow.EnRFoivCharterType("sz"), false);

            } 
            
            // Input files are enumerated only when there is neither a saved context nor a request,
            // so in those two cases in_files stays null.
            if (in_saved_context == null && req_for_db == null)
            {
                s_proc.fill_input_runtime_values(input_params, get_op_name(),flag_in_files_removed, flag_may_block_process, 
                    f_recvr,null, f_moves);
                input_params[0].get_rt_values(out in_files);
            }

            //если маск нет - определить что есть архив для ттр или сжатия. 
            List<string> archive_offsets = new List<string>();
            List<string> txt_offsets = new List<string>();
            List<string> sf_offsets = new List<string>();

            archive_offsets.Add("ESDT*.arj");
            archive_offsets.Add("ESSF*.arj");

            txt_offsets.Add("DT*.xml");
            txt_offsets.Add("RESDT*.txt");
            txt_offsets.Add("SF*.xml");
            txt_offsets.Add("RESSF*.txt");

            sf_offsets.Add("*.sign");
            sf_offsets.Add("*.sig");

            cb_workflow.DeltaArchFilesFactory w_context = null;
            List<cb_workflow.DeltaArchElem> new_archs = new List<cb_workflow.DeltaArchElem>();

            bool need_to_clean_arch_dirs = false;
            if (in_files == null || (in_files.Length == 0))
            {
                // The delta scan runs only when no files matched, delta mode is on and nothing
                // else is pending. It yields completed archives and says whether the archive
                // series is ready, which drives run_alg_db_emptyes later.
                if (this.delta_mode && (in_saved_context == null) && (req_for_db == null))
                {
                    w_context = new cb_workflow.DeltaArchFilesFactory(db_conn, TrGlobal.ProgDataAppDir, context,
                        cb_workflow.EDeltaArchVolumeType.DA_VOL_1459_IN);
                    w_context.scan_files(input_params[0].get_filled_text(), archive_offsets, txt_offsets, sf_offsets);
                    new_archs = w_context.gen_new_completed_archs(OP_NAME_INDEX); //номер операции -архив приема
                    need_to_clean_arch_dirs = w_context.get_1459_archseries_ready();
                }
            }

            RCfData del2 = context.get_f_data();
            RCSignaContact v_corr_sender = null;

            RCSignaContext s_ctx = null;
            // Delta mode needs no sender contact, so v_corr_sender stays null there, and the null
            // check in the work branch is skipped for that mode.
            if (!this.delta_mode) //для этого режима контакт не нужен, нужен только СВК для расшифрования.
            {
                v_corr_sender = del2.get_scontact_by_strcode(input_params[1].get_filled_text());
            }

            List<RCNotify> notify_list_all = null;
            del2.get_active_notificators(out notify_list_all, RCNotifyType.NOTIFY_TYPE_FTS_1459);
            List<RCNotify> notify_fts_list = new List<RCNotify>();
            // Only error notifications of the inbound subtype are collected, each as a new object
            // built from the original, for the archive factory. The scan and upload objects below
            // receive the full notify_list_all instead.
            for (int j = 0; j < notify_list_all.Count; j++)
            {
                if (notify_list_all[j] as RCNotifyFts1459 != null)
                {
                    if (((RCNotifyFts1459)notify_list_all[j]).not_sub_type ==
                        RCNotify1459Type.NOTIFY_FTS_1459_IN_ERR)
                    {
                        notify_fts_list.Add(new RCNotifyFts1459((RCNotifyFts1459)(notify_list_all[j])));
                    }
                }
            }


            // w_context exists only when the delta scan ran, so its error notifications are sent
            // only on that path.
            if (w_context != null)
            {
                w_context.set_notifications(notify_fts_list);
                w_context.check_errors_n_send_notifyes();
            }


            if (v_corr_sender != null)
            {
                v_corr_sender.cache_s_conf(del2);
            }
            // Work is done when any of four sources is present: listed files, a saved upload, a
            // user request or completed archives. Otherwise control goes to the auto-generation
            // branch.
            if ((in_files != null && in_files.Length > 0) ||
                (in_saved_context != null) || (req_for_db != null) || (new_archs.Count > 0))
            {
                try
                {
                    context.inc_succ_op_count();
                    context.flush_virtual_events();


                    // Throws a SystemException so that a missing contact is handled by the catch
                    // below, like any other failure in this block.
                    if (v_corr_sender == null && (!delta_mode))
                        throw new SystemException("Не удаётся идентифицировать получателя в имеющихся СКЗИ.");

                    string res_dir_secondary = "";
                    string res_unz_s_dir = "";


                    // The secondary result path is optional. When it is filled, its directory must
                    // exist.
                    if (this.result_secondary.get_filled_text() != "")
                    {
                        s_proc.fill_res_value(result_secondary, RCStrProcessor.EnStrProcType.STR_PROC_TYPE_N_ON_X);
                        result_secondary.get_rt_single_value(out res_dir_secondary);
                    }

                    if (res_dir_secondary != "")
                    {
                        res_unz_s_dir = file_utils.get_directory_name(res_dir_secondary);
                        if (!Directory.Exists(res_unz_s_dir))
                            throw new SystemException("Путь для выгрузки файлов - не найден (проверте правильность указания папок выгрузки):" + res_unz_s_dir);
                    }

                    // From here on, res_dir_secondary holds the primary result path, and res_dir
                    // is its directory. An empty value or a missing directory stops the run.
                    s_proc.fill_res_value(result, RCStrProcessor.EnStrProcType.STR_PROC_TYPE_N_ON_X);
                    res_dir_secondary = "";
                    result.get_rt_single_value(out res_dir_secondary);

                    string res_dir = file_utils.get_directory_name(res_dir_secondary);

                    if (!Directory.Exists(res_dir) || (res_dir_secondary == ""))
                        throw new SystemException("Путь для выгрузки файлов - не найден (проверте правильность указания папок выгрузки):" + res_dir);


                    // Completed archives are handled first, then listed files, and only then the
                    // upload for a saved context or request.
                    if (new_archs.Count > 0) //Дельта - готовые архивы
                    {
                        //реализация 1 цикла по 1 архиву дельты ЭС
                        cb_workflow.Cb1459InContextScan scan1 = new cb_workflow.Cb1459InContextScan(db_conn, TrGlobal.ProgDataAppDir, context, workflow_type);
                        scan1.set_notify_list(notify_list_all);

                        for (int i = 0; i < new_archs.Count; i++)
                        {
                            string loc_err = "";
                            if (!scan1.process_next_arch(new_archs[i], out loc_err))
                            {
                                REventRuleFileError f_err = new REventRuleFileError(f_recvr, context, loc_err);
                                f_err.log();
                            }
                        }
                        // Resetting the flag keeps the tail of the method from running
                        // run_alg_db_emptyes a second time.
                        if(need_to_clean_arch_dirs) //фиксирование поставленного пакета 1545
                        {
                            cb_workflow.Cb1459InContextScan.run_alg_db_emptyes(db_conn);
                            need_to_clean_arch_dirs = false;
                        }
                        scan1.final_check();
                        //посылка увед об ошибках цикла
                        scan1.send_notifications();
                        scan1.clear_tmp_dirs();
                        res = true;
                    }
                    else if (in_files != null && in_files.Length > 0)
                    {

                        cb_workflow.Cb1459InContextScan scan1 = new cb_workflow.Cb1459InContextScan(db_conn, TrGlobal.ProgDataAppDir, context, workflow_type);
                        scan1.set_notify_list(notify_list_all);
                        RCSignaConf s_conf_tmp = null;
                        // The signing context is opened only outside delta mode. The finally block
                        // closes it on every exit from the try.
                        if (!this.delta_mode)
                        {
                            string err_str = "";
                            s_conf_tmp = v_corr_sender.get_s_conf_ptr();
                            if (s_conf_tmp == null)
                                throw new SystemException("arch_tran_tmp - NULL pointer SC-conf");

                            s_ctx = new RCSignaContext();
                            s_ctx.init_sign_local(s_conf_tmp, out err_str);
                        }



                        int success_cnt = 0;
                        for (int i = 0; i < in_files.Length; i++)
                        {
                            string loc_err = "";
                            string dir_unz_s = "";
                            string dir_res = "";
                            // With save_uv_to_res_dir on, the primary result directory is passed
                            // as the unpack directory and the secondary directory as the result
                            // directory. Otherwise both are empty.
                            if (save_uv_to_res_dir)
                            {
                                dir_unz_s = res_dir;
                                dir_res = res_unz_s_dir;
                            }

                            if (!scan1.process_next_arch(in_files[i], s_ctx, s_conf_tmp, out loc_err,dir_unz_s,dir_res))
                            {
                                REventRuleFileError f_err = new REventRuleFileError(f_recvr, context, loc_err, in_files[i]);
                                f_err.log();
                            }
                            else
                            {
                                success_cnt++;
                                // Only files processed successfully are removed from the
                                // recoverer's inputs. Failed files get an error event and stay.
                                f_recvr.exclude_from_inputs(in_files[i]);
                            }

                        }
                        // Outside delta mode, run_alg_db_emptyes runs after the files are
                        // processed. It is skipped only when the enumerator is the 1459 file
                        // enumerator in half_mode. The directory enumerator used for non-zero
                        // modes always gets it.
                        if (!delta_mode)
                        {
                            cb_workflow.Cb1459InFileEnumerator f_en = f_moves as cb_workflow.Cb1459InFileEnumerator;
                            if (f_en != null)
                            {
                                if (!f_en.half_mode)
                                {
                                    cb_workflow.Cb1459InContextScan.run_alg_db_emptyes(db_conn);
                                }
                            }
                            else
                            {
                                cb_workflow.Cb1459InContextScan.run_alg_db_emptyes(db_conn);
                            }
                        }
                        scan1.final_check();
                        //посылка увед об ошибках цикла
                        scan1.send_notifications();
                        scan1.clear_tmp_dirs();
                        res = true;
                    }
                    else   //деградация к случаю загрузки по авторасширению дельты
                    {
                        DateTime start_itteration = DateTime.Now;
                        // When no context is saved, the condition above guarantees that req_for_db
                        // is non-null here, because neither archives nor files were present. That
                        // makes it safe to create the upload from the request.
                        if (in_saved_context == null)
                        {
                            in_saved_context = new cb_workflow.Cb1459InContextUpload(db_conn, context, TrGlobal.ProgDataAppDir, (RCUserReq1459ToAbs)req_for_db.req_params, req_for_db.req_guid,
                                res_dir, res_unz_s_dir);

                            in_saved_context.set_notifyes(notify_list_all);
                            in_saved_context.prepare();
                        }

                        bool is_time_expired = false;
                        // Each oper() call advances the upload until it returns false. If the
                        // elapsed time passes get_iter_sec, for example 21 seconds against a
                        // 20-second slice, the loop breaks and the context stays in the static
                        // field for the next try_run.
                        while (in_saved_context.oper())
                        {
                            //вышли по превышению времени
                            if (((TimeSpan)(DateTime.Now - start_itteration)).TotalSeconds > RCWorkBalancing.get_iter_sec())
                            {
                                is_time_expired = true;
                                break;
                            }


                        }

                        // The upload is finished, cleaned up and released when oper() ran out, or
                        // when the slice expired but the context reports it has ended.
                        if (!is_time_expired || in_saved_context.is_ended())
                        {
                            //отдельно постобработка
                            in_saved_context.post_operation();
                            in_saved_context.clean_up();
                            in_saved_context = null;
                        }
                        res = true;
                    }



                }
                catch (SystemException e1)
                {
                    RexBaseException e2 = new RexBaseException(e1);

                    // When an upload was in progress, the error is logged against its request. A
                    // warning names the last archive being processed, or says that some files may
                    // be missing. The context is then cleaned up and released.
                    if (in_saved_context != null)
                    {
                        REventReq op_req_err = new REventReq(ELogLevel.UA_LOG_ERROR, e1.Message, in_saved_context.get_rguid,
                            true);
                        op_req_err.log();
                        in_saved_context.add_error_msg(e1.Message);
                        if (in_saved_context.get_last_oper_arch != "")
                        {
                            in_saved_context.add_error_msg(in_saved_context.get_last_oper_arch + " - файлы ЭС небыли выгружены, повторите действие начиная с данного архива!");
                            REventReq op_req_err2 = new REventReq(ELogLevel.UA_LOG_WARN,
                                in_saved_context.get_last_oper_arch + " - файлы ЭС небыли выгружены, повторите действие начиная с данного архива!",
                            in_saved_context.get_rguid,
                            false);
                            op_req_err2.log();
                        }
                        else
                        {
                            in_saved_context.add_error_msg("Некоторые файлы ЭС могли быть не выгружены!");
                            REventReq op_req_err2 = new REventReq(ELogLevel.UA_LOG_WARN,
                                "Некоторые файлы ЭС могли быть не выгружены!",
                                in_saved_context.get_rguid,
                                false);
                            op_req_err2.log();
                        }
                        in_saved_context.clean_up();
                        in_saved_context = null;
                    }
                    res = false;
                    // Every failure in the block marks the input files with the message and
                    // records an error result for the rule.
                    f_recvr.set_input_rule_files_reason_text(e1.Message);
                    context.set_last_rule_end_res(RCWorkContext.ELastRuleEndRes.LAST_RULE_RES_WAS_ERROR, e1.Message);
                }
                finally
                {
                    // Any run that did not succeed drops the saved context without calling
                    // clean_up. This includes exceptions that are not SystemException, which skip
                    // the catch and leave res false.
                    if (!res)
                    {
                        if (in_saved_context != null)
                        {
                            in_saved_context = null; //не сохранять а восстанавливать из базы
                        }
                    }
                    if (s_ctx != null)
                    {
                        s_ctx.close_all();
                        s_ctx = null;
                    }
                }
            }
            else //деградация для случая авторасширений
            {
                //если нет файлов и режим автогенерации - запустить расширение (ежедневка)
                if (this.auto_gen_mode)
                {
                    RCFts1459Config fts_a = new RCLocalDbConfig(db_conn).get_current_fts1459_config();
                    RCWorkCalendar work_calendar = TrGlobal.get_work_calendar();

                    //рабочие дни 
                    if (!work_calendar.is_holiday(DateTime.Now))
                    {
                        bool too_early_yet = true;
                        //время раннее для сбора прошлого дня - после полуночи не сразу надо сдёргивать сразу день на котором закончились операционники.
                        if (DateTime.Now.Hour == 0)
                            if (DateTime.Now.Minute < 20)
                                too_early_yet = false;
                        //проверить что может быть уже поздно ставить ночью
                        if (DateTime.Now.Hour > 22)
                            too_early_yet = false;
                        //защита от частого запроса
                        if (cb_workflow.Cb1459ReqGenerator.last_called_time_scan_extract != DateTime.MinValue)
                        {
                            if (DateTime.Now < cb_workflow.Cb1459ReqGenerator.last_called_time_scan_extract.AddMinutes(10))
                                too_early_yet = false;

                        }
                        if (too_early_yet)  //защита от излишней частоты запроса на расширение
                        {
                            // The timestamp is set before the time-of-day gate below, so the
                            // 10-minute pause starts even if that gate then blocks the request.
                            cb_workflow.Cb1459ReqGenerator.last_called_time_scan_extract = DateTime.Now;

                            //За какой день можно обьявлять расширение
                            bool replace_time_err = false;
                            // The previous working day is used unless the configuration asks for
                            // the current day. In that case, a non-zero hour requires the current
                            // time to be at or past hh:mm. With 18:30, 18:10 is blocked while
                            // 18:30 and 19:05 pass. A zero hour skips the gate and sets
                            // replace_time_err instead.
                            DateTime ev_d = work_calendar.prev_work_day(DateTime.Now);
                            if (!fts_a.autogen_last_prev_work_day)
                            {
                                ev_d = DateTime.Now.Date;
                                if (fts_a.autogen_curr_day_hh > 0)
                                {
                                    if (DateTime.Now.Hour >= fts_a.autogen_curr_day_hh)
                                    {
                                        if (DateTime.Now.Hour == fts_a.autogen_curr_day_hh)
                                        {
                                            if (DateTime.Now.Minute < fts_a.autogen_curr_day_mm)
                                                too_early_yet = false;
                                        }
                                    }
                                    else
                                        too_early_yet = false;
                                }
                                else
                                    replace_time_err = true; //запускается без фикс времени - пометка не гнать расширение
                            }
                            if (too_early_yet)
                            {
                                //поиск дня - за прошлый рабочий день, или за текущий день

                                cb_workflow.Cb1459ReqGenerator req_context = new cb_workflow.Cb1459ReqGenerator(db_conn);
                                req_context.set_not_list(notify_list_all);

                                string err_msg = "";
                                //и тут зависит как отреагировать на ошибку - мягко - как простой увед - ругайтесь сами 
                                //или жестко как сбой в планировщике.

                                string proc_doc_info = "";
                                // The two calls differ only in the swapped pair of boolean flags.
                                // In both, an error message is logged at default level when the
                                // call succeeded, or as a warning when it failed.
                                bool call_suc = req_context.check_es_to_extract_inc_arch(ev_d, out proc_doc_info, out err_msg, true, false, replace_time_err);
                                if (err_msg != "")
                                {
                                    if (call_suc)
                                    {
                                        REventContext ctx_err = new REventContext(context, proc_doc_info, err_msg);
                                        ctx_err.log();
                                    }
                                    else
                                    {
                                        REventContext ctx_err = new REventContext(context, ELogLevel.UA_LOG_WARN,
                                             proc_doc_info, err_msg);
                                        ctx_err.log();
                                    }
                                }
                                call_suc = req_context.check_es_to_extract_inc_arch(ev_d, out proc_doc_info, out err_msg, false, true, replace_time_err);
                                if (err_msg != "")
                                {
                                    if (call_suc)
                                    {
                                        REventContext ctx_err = new REventContext(context, proc_doc_info, err_msg);
                                        ctx_err.log();
                                    }
                                    else
                                    {
                                        REventContext ctx_err = new REventContext(context, ELogLevel.UA_LOG_WARN,
                                            proc_doc_info, err_msg);
                                        ctx_err.log();
                                    }
                                }
                            }
                        }
                    }
                }
                // This branch returns false even when a request was issued, and records that there
                // was no new operation.
                res = false;
                context.set_last_rule_end_res(RCWorkContext.ELastRuleEndRes.LAST_RULE_RES_NO_NEW_OP, "");
            }



            // This catches a ready archive series that the archive branch did not finalize, for
            // instance when no archives were produced or an exception came before that step.
            if (need_to_clean_arch_dirs) //фиксирование поставленного пакета 1545 - в исключительных случаях, если не произведена картотека по мелочи на последних расширениях - зафиксировать в базу
            {
                cb_workflow.Cb1459InContextScan.run_alg_db_emptyes(db_conn);
                need_to_clean_arch_dirs = false;
            }

            s_proc.end_op();
            return res;

        }
    }
}
