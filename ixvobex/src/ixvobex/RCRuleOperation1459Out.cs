/*
 * Handles outgoing 1459 files in one of three ways per run. It can scan the input file list
 * through a scan context, or run a queued upload or reload user request through an upload context
 * that is kept in a static field across runs. When neither has work, it may ask a request
 * generator to check for outgoing archives automatically. The constructor and post_load_xml fix
 * six input parameters, init_controls and save_from_controls_childs move settings to and from the
 * edit form and validate them, and the delta and autogen flags travel as extra XML child elements.
 * The second class returns no files at all and only triggers the incoming SMEV dispatcher for a
 * rule.
 */
using cb_workflow;
using lkcb_workflow;
using System;
using System.Collections.Generic;
using System.IO;

namespace ixvobex
{
    /// <summary>
    /// Everything specific to this operation is kept in input_params, the two mode flags and the
    /// static upload context.
    /// </summary>
    class RCRuleOperation1459Out : RCRuleOperationBase
    {
        public const int OP_NAME_INDEX = 31;
        /// <summary>
        /// Static, so it is shared by every instance and outlives a single try_run. This lets a
        /// long upload continue on the next run. It is dropped after idling longer than the
        /// balancing lifetime, when it finishes, and on any failure.
        /// </summary>
        static Cb1459OutContextUpload in_saved_context = null;
        /// <summary>
        /// When true, no sender contact is resolved and no signing context is created. Saving
        /// allows it only together with the flow named by str_flow_name(0), which the error text
        /// calls СВК.
        /// </summary>
        protected bool delta_mode = false;
        /// <summary>
        /// When true and a run found no work, the request generator is asked to check for outgoing
        /// archives on days the work calendar does not mark as holidays.
        /// </summary>
        protected bool autogen_mode = false;

        //
        public RCRuleOperation1459Out()
        {
            op_name_idx = OP_NAME_INDEX;
            op_info = "1459_OUT\r\n - обработка файлов по 1459 на отправку\r\nВходные параметры:\r\n параметр 1 - список файлов.\r\n    Тип:Файловый, список.\r\n параметр 2 - банк отправитель СКЗИ-абонент.\r\n    Тип:Контакт\r\n параметр 3 - рег-но банка (4 цифры).\r\n    Тип:строковый.\r\n параметр 4 - рег-но филиала (4 цифры).\r\n    Тип:строковый.\r\n параметр 5 - режим отправки.\r\n    Тип:множество значений.\r\nРезультат:\r\n    Тип:Файловый, список.\r\n  путь назначения. задаётся\r\n  через <RES_NAME>,<RES_EXT>";
            //
            input_params = new RCOpArgDescriptor[6];
            //
            input_params[0] = new RCOpArgDescriptor();
            input_params[0].arg_info = "входной список файлов. (маска)";
            input_params[0].arg_name = "Входной список файлов";
            input_params[0].arg_type = RCOpArgType.OP_ARG_TYPE_FILE;
            input_params[0].is_file_type = true;
            input_params[0].is_list = true;
            //
            input_params[1] = new RCOpArgDescriptor();
            input_params[1].arg_info = "абонент-отправитель";
            input_params[1].arg_name = "абонент-отправитель";
            input_params[1].arg_type = RCOpArgType.OP_ARG_TYPE_AB_CRYPT;
            input_params[1].is_file_type = false;
            input_params[1].is_list = false;
            //
            input_params[2] = new RCOpArgDescriptor();
            input_params[2].arg_info = "регистрац.номер банка (4 цифр.)";
            input_params[2].arg_name = "код банка";
            input_params[2].arg_type = RCOpArgType.OP_ARG_TYPE_STRING;
            input_params[2].is_file_type = false;
            input_params[2].is_list = false;
            //
            input_params[3] = new RCOpArgDescriptor();
            input_params[3].arg_info = "номер филиала (4 цифр.)";
            input_params[3].arg_name = "номер филиала";
            input_params[3].arg_type = RCOpArgType.OP_ARG_TYPE_STRING;
            input_params[3].is_file_type = false;
            input_params[3].is_list = false;
            //
            input_params[4] = new RCOpArgDescriptor();
            input_params[4].arg_info = "режим отправки";
            input_params[4].arg_name = "режим отправки";
            input_params[4].arg_type = RCOpArgType.OP_ARG_TYPE_STRING;
            input_params[4].is_file_type = false;
            input_params[4].is_list = false;
            // Defaults the sending mode to flow 0, the same value that save_from_controls_childs
            // compares against for the delta rule.
            input_params[4].fill_param_value(EDocRFoivWorkFlowType.str_flow_name(0));
            //
            input_params[5] = new RCOpArgDescriptor();
            // Test sender certificate contact. It is required for flow 2 and rejected at save time
            // for every other mode. In flow 2 try_run resolves the signing contact from this
            // parameter instead of parameter 2.
            input_params[5].arg_info = "сертификат отправителя (тест)";
            input_params[5].arg_name = "сертификат отправителя (тест)";
            input_params[5].arg_type = RCOpArgType.OP_ARG_TYPE_AB_CRYPT;
            input_params[5].is_file_type = false;
            input_params[5].is_list = false;
            //
            result = new RCOpArgDescriptor();
            result.arg_info = "Путь выгрузки файлов архивных файлов на отправку по 1459";
            result.arg_name = "Путь выгрузки архивных файлов";
            result.arg_type = RCOpArgType.OP_ARG_TYPE_FILE;
            result.is_list = true;
            //
            flag_in_files_removed = true;
            flag_may_block_process = true;
        }
        //
        public override void post_load_xml()
        {
            // Upgrades configurations loaded with four or five parameters to the six-parameter
            // layout. The first four are kept, the mode is either kept or added with the flow 0
            // default, and an empty test certificate slot is appended.
            if (input_params.Length >= 6) return;
            //
            RCOpArgDescriptor[] new_input_params = new RCOpArgDescriptor[6];
            new_input_params[0] = input_params[0];
            new_input_params[1] = input_params[1];
            new_input_params[2] = input_params[2];
            new_input_params[3] = input_params[3];
            if (input_params.Length == 4)
            {
                new_input_params[4] = new RCOpArgDescriptor();
                new_input_params[4].arg_info = "Режим отправки";
                new_input_params[4].arg_name = "Режим отправки";
                new_input_params[4].arg_type = RCOpArgType.OP_ARG_TYPE_STRING;
                new_input_params[4].is_file_type = false;
                new_input_params[4].is_list = false;
                new_input_params[4].fill_param_value(EDocRFoivWorkFlowType.str_flow_name(0));
            }
            else if (input_params.Length == 5)
            {
                new_input_params[4] = input_params[4];
            }
            new_input_params[5] = new RCOpArgDescriptor();
            new_input_params[5].arg_info = "сертификат отправителя (тест)";
            new_input_params[5].arg_name = "сертификат отправителя (тест)";
            new_input_params[5].arg_type = RCOpArgType.OP_ARG_TYPE_AB_CRYPT;
            new_input_params[5].is_file_type = false;
            new_input_params[5].is_list = false;
            //
            input_params = new_input_params;
        }
        //
        public override void load_xml_process_child_elem(string elem_name, string elem_val)
        {
            // An empty value keeps the current flag. A non-empty value that bool.Parse rejects
            // throws FormatException.
            if( elem_name == "delta_mode" && elem_val.Trim() != "")
            {
                delta_mode = bool.Parse(elem_val.Trim());
            };
            if (elem_name == "autogen_mode" && elem_val.Trim() != "")
            {
                autogen_mode = bool.Parse(elem_val.Trim());
            };
        }
        //
        public override string get_xml_child_elems()
        {
            // bool.ToString writes True or False, which bool.Parse in load_xml_process_child_elem
            // reads back.
            string xml_res = "<delta_mode>" + delta_mode.ToString() + "</delta_mode>\r\n" +
                "<autogen_mode>" + autogen_mode.ToString() + "</autogen_mode>";
            return xml_res;
        }
        //
        public override bool is_RO_flag_may_block_process()
        {
            return true;
        }
        //
        public override bool is_RO_flag_in_files_removed()
        {
            return true;
        }
        //
        public override RCRuleOperationBase create_copy()
        {
            RCRuleOperation1459Out new_copy = new RCRuleOperation1459Out();
            new_copy.copy_base_class_params_from(this);
            // The two mode flags are not base-class parameters, so they are copied by hand.
            new_copy.delta_mode = delta_mode;
            new_copy.autogen_mode = autogen_mode;
            return new_copy;
        }
        //
        public override void init_controls(CFormRuleOpEdit op_form)
        {
            op_form.Text = get_sdt_form_capture(op_form.op_n_pos);
            //
            op_form.init_base_geometry(0);
            //
            op_form.fill_extra_params_panel();
            //
            op_form.fill_input_agr_ctrl(input_params[0], 1, false, false, false, null, null);
            op_form.fill_input_agr_ctrl(input_params[1], 2, false, false, false, null, null);
            op_form.fill_input_agr_ctrl(input_params[2], 3, false, false, false, null, null);
            op_form.fill_input_agr_ctrl(input_params[3], 4, false, false, false, null, null);
            // The sending mode field is offered the list of flow names to choose from.
            op_form.fill_input_agr_ctrl(input_params[4], 5, false, false, false, EDocRFoivWorkFlowType.get_st_flow_list(), null);
            op_form.fill_input_agr_ctrl(input_params[5], 6, true, false, false, null, null);
            //
            op_form.fill_input_cb(8, "Режим совместимости Дельта", delta_mode, false);
            op_form.fill_input_cb(9, "Формировать исходящие архивы автоматически", autogen_mode, true);
            op_form.fill_result_panel(result);
        }
        //
        public override bool save_from_controls_childs(CFormRuleOpEdit op_form, byte func1, byte func2, byte func3, PsDb db_conn, RCRule p_rule)
        {
            // The flags are read before validation, so they stay changed on the object even when a
            // later check returns false.
            op_form.get_input_cb(8, ref delta_mode);
            op_form.get_input_cb(9, ref autogen_mode);
            //
            if ( input_params[2].get_filled_text().Length != 4)
            {
                // Both codes must be exactly four characters long, or saving is refused.
                base_utils.ShowErrorMessage("код банка должен быть из 4 цифр", "");
                return false;
            }
            if (input_params[3].get_filled_text().Length != 4)
            {
                base_utils.ShowErrorMessage("код филиала банка должен быть из 4 цифр", "");
                return false;
            }
            //
            if ( input_params[4].get_filled_text() != EDocRFoivWorkFlowType.str_flow_name(0))
            {
                // Any mode other than flow 0 rejects delta mode and needs the outgoing EPVV nodes
                // to be active in the database. Flow 2 is treated as the test route and also needs
                // a test certificate.
                if (delta_mode)
                {
                    base_utils.ShowErrorMessage("Режим совместимости \"Дельта\" можно использовать только для режима отправки \"СВК\"", "");
                    return false;
                }
                // проверка доступности УЦ ЕПВВ для ЕПВВ-прод или ЕПВВ-тестовый
                bool is_test_epvv = false;
                if (input_params[4].get_filled_text() == EDocRFoivWorkFlowType.str_flow_name(2))
                {
                    is_test_epvv = true;
                }
                string out_err_msg = "";
                if (!RCRuleOperation4512OutDb.check_out_nodes_active_for_epvv(db_conn, is_test_epvv, out out_err_msg))
                {
                    base_utils.ShowErrorMessage(out_err_msg, "");
                    return false;
                }
                if ( is_test_epvv && input_params[5].get_filled_text() == "")
                {
                    base_utils.ShowErrorMessage("Для режима тестовой отправки нужно ввести сертификат отправителя!", "");
                    return false;
                }
            }
            // This check is independent of the block above. Outside flow 2 the test certificate
            // must be left empty; for example, flow 0 with a certificate filled in is rejected.
            if (input_params[4].get_filled_text() != EDocRFoivWorkFlowType.str_flow_name(2) && input_params[5].get_filled_text() != "")
            {
                base_utils.ShowErrorMessage("Тестовый сертификат отправителя используется только в режиме \"ЕПВВ-тестовый\".\r\nВ остальных случаях оставте пустое поле.", "");
                return false;
            }
            //
            return true;
        }
        //
        public override bool check_after_select(out string err_msg, PsDb db)
        {
            // Allowed only if all of the following hold: the stored licence key decodes, bit 64 of
            // its flags is set, the checksum of LicensedTo matches the one in the key, and the
            // expiry date has not passed. With no database or an empty key, the operation is
            // refused.
            err_msg = "";
            //
            bool is_not_supported = true;
            if (db != null)
            {
                RCAuthConfig auth_config = new RCLocalDbConfig(db).get_current_auth_config();
                if (auth_config.EncodedKey != "")
                {
                    byte[] out_cr32_val = null;
                    DateTime out_exp_date;
                    byte out_flags = 0;
                    if (CRAuthModel.decode_key(auth_config.EncodedKey, out out_cr32_val, out out_exp_date, out out_flags))
                    {
                        if ((out_flags & 64) > 0)
                        {
                            is_not_supported = false;
                        }
                    }
                    byte[] my_cr32_val = null;
                    CRAuthModel.my_crc32(auth_config.LicensedTo, out my_cr32_val);
                    // Overrides a set flag bit, so a mismatched licensee checksum or an expired
                    // key still refuses the operation.
                    if (!CRAuthModel.compare_crc(my_cr32_val, out_cr32_val) || DateTime.Now >= out_exp_date)
                    {
                        is_not_supported = true;
                    }
                }
            }
            if (is_not_supported)
            {
                err_msg = "Не поддерживается для данного типа лицензии";
                return false;
            }
            return true;
        }
        //
        public override bool try_run(
    RCWorkContext context
  , RCStrProcessor s_proc
  , RCFileRecoverer f_recvr
  , bool is_background_mode
  )
        {
            // True means work was done this run. Exceptions force it back to false, and the
            // finally block then drops the saved context.
            bool retVal = false;
            s_proc.reset_for_new_op();
            //
            uint in_cur_work_flow_type = EDocRFoivWorkFlowType.str_to_uint(input_params[4].get_filled_text());
            //
            PsDb db = context.get_db_con();
            //
            if (in_saved_context != null)
            {
                // A saved context idle longer than the configured maximum lifetime in minutes is
                // discarded with a trace event, so a fresh request or file scan takes over.
                TimeSpan in_dif = DateTime.Now - in_saved_context._rt_last_operation_time;
                if (in_dif.TotalMinutes > RCWorkBalancing.get_context_max_lifetime_min())
                {
                    in_saved_context = null;
                    new REventTraceDisk("Контекст, который ранее выполнялся - устарел и приостановлен!");
                }
            }
            RCUserReq in_user_req = null;
            // Requests are looked up only when there is no context to resume and the mode is not
            // flow 2. An upload request takes precedence over a reload request.
            if (in_saved_context == null && in_cur_work_flow_type != 2u)
            {
                in_user_req = context.get_last_user_req(RCUserReqType.RC_USER_REQ_1459_UPLOAD_ARCH);
                if (in_user_req == null) in_user_req = context.get_last_user_req(RCUserReqType.RC_USER_REQ_1459_RELOAD_ARCH);
            }
            // 
            string[] f_mas = null;
            // The input list is filled only when there is neither a context nor a request.
            // Otherwise f_mas stays null and the request branch runs.
            if (in_saved_context == null && in_user_req == null)
            { 
                s_proc.fill_input_runtime_values(input_params, get_op_name(), flag_in_files_removed, flag_may_block_process, f_recvr, null, null, null);
                input_params[0].get_rt_values(out f_mas);
            }
            //
            string app_bank = input_params[2].get_filled_text();
            string filial_bank = input_params[3].get_filled_text();
            //
            RCfData work_data = context.get_f_data();
            List<RCNotify> not_list = null;
            // Active FTS 1459 notifiers are collected up front; only the autogen generator uses
            // them.
            work_data.get_active_notificators(out not_list, RCNotifyType.NOTIFY_TYPE_FTS_1459);
            //
            RCSignaContact target_scont = null;
            RCSignaContext selected_sign_context = null;
            //
            // в режиме ДЕЛЬТА контакт не нужен, он не используется, а УЦ выбрать невозможно
            if (!delta_mode)
            {
                // In flow 2 the signing contact comes from the test certificate parameter,
                // otherwise from the sender parameter.
                if (in_cur_work_flow_type == 2u)
                {
                    target_scont = work_data.get_scontact_by_strcode(input_params[5].get_filled_text());
                }
                else
                { 
                    target_scont = work_data.get_scontact_by_strcode(input_params[1].get_filled_text());
            }
            }
            //
            if (target_scont != null && !delta_mode) target_scont.cache_s_conf(work_data);
            //

            //
            if ((f_mas != null && f_mas.Length>0) || (in_saved_context != null && in_cur_work_flow_type != 2u) || in_user_req != null)
            {
            // There is work when files were found, when a context is being resumed outside flow 2,
            // or when a request was found. A context saved in flow 2 is not run here, and the call
            // falls to the autogen branch.
            try
            {
                context.inc_succ_op_count();
                context.flush_virtual_events();

                //
                if (target_scont == null && delta_mode == false)
                {
                        // Outside delta mode a missing contact aborts through the catch below,
                        // which marks the rule as failed.
                        throw new System.SystemException("Не удаётся идентифицировать получателя в имеющихся СКЗИ.");
                }

                //
                s_proc.fill_res_value(result, RCStrProcessor.EnStrProcType.STR_PROC_TYPE_N_ON_X, 0, null, false);
                string res_out_path = "";
                result.get_rt_single_value(out res_out_path);

                // The output directory must exist, and an empty result path also aborts the run.
                string res_out_dir = file_utils.get_directory_name(res_out_path);
                if (!Directory.Exists(res_out_dir) || res_out_path == "")
                {
                    throw new System.SystemException("Путь для выгрузки файлов - не найден (проверте правильность указания папок выгрузки):" + res_out_dir);
                }
                if (f_mas != null && f_mas.Length > 0)
                {
                    // не пустой исходный список файлов - обрабатываем его
                    retVal = true;
                    //
                    Cb1459OutContextScan upload_context = new Cb1459OutContextScan(in_cur_work_flow_type, db, TrGlobal.ProgDataAppDir);
                    //
                    for (int i = 0; i < f_mas.Length; i++)
                    {
                        string in_e_text = "";
                        bool is_io_problem = false;
                        // Each file is handled on its own. A lock or copy failure excludes it from
                        // the inputs with a warning. A processing failure logs a file error and
                        // leaves the file in place. Only a success deletes it through the
                        // recoverer.
                        bool is_op_success = upload_context.process_doc(f_mas[i], out in_e_text, out is_io_problem);

                        if (is_io_problem)
                        { // чтение не удалось
                            new REvent(ELogLevel.UA_LOG_WARN, ELogType.UA_LOGT_SYSTEM, "Ошибка блокировки/копирования файла во врем.папку -" + Path.GetFileName(f_mas[i]), "").log();
                            f_recvr.exclude_from_inputs(f_mas[i]);
                            continue;
                        }
                        if (!is_op_success)
                        {
                            new REventRuleFileError(f_recvr, context, in_e_text, f_mas[i]).log();
                            continue;
                        }

                        // обработка завершилась успешно
                        f_recvr.make_safe_delete(f_mas[i]);
                    }
                    //
                    if (upload_context.has_test_epvv_out_kvits())
                    {
                        // для ЕПВВ-тестового абонента и ТОЛЬКО в тестовом режиме нужно ещё сформировать квиты и переотправить их
                        string s_err_mes = "";
                        RCSignaConf local_sc = null;
                        // Test receipts are signed with the configuration of the contact, which in
                        // flow 2 is the test certificate contact.
                        local_sc = target_scont.get_s_conf_ptr();
                        if (local_sc == null) throw new SystemException("NULL pointer SC-conf");
                        selected_sign_context = new RCSignaContext();
                        selected_sign_context.init_sign_local(local_sc, out s_err_mes);
                        upload_context.send_epvv_test_dt_kvits(selected_sign_context, app_bank, filial_bank, local_sc, context);
                        upload_context.send_epvv_test_sf_kvits(selected_sign_context, app_bank, filial_bank, local_sc, context);
                    }
                    // Notifications and post-processing run after the loop even when some files
                    // failed. A post-operation error is logged to the context but does not fail
                    // the run.
                    upload_context.send_notifications();
                    upload_context.post_operation(out string e_err_mes);
                    if (e_err_mes != "")
                    {
                        new REventContext(context, e_err_mes, e_err_mes).log();
                    }
                } else {
                    //
                    string init_sd_err = "";
                    RCSignaConf sender_s_conf = null;
                    // In delta mode the signing context and sender configuration stay null and are
                    // passed to oper as null.
                    if (!delta_mode)
                    {
                        sender_s_conf = target_scont.get_s_conf_ptr();
                        if (sender_s_conf == null) throw new SystemException("NULL pointer SC-conf");
                        selected_sign_context = new RCSignaContext();
                        selected_sign_context.init_sign_local(sender_s_conf, out init_sd_err);
                    }
                    //
                    DateTime tm_now = DateTime.Now;
                    // The request type decides which constructor slot gets the request: upload
                    // fills the upload slot, reload fills the reload slot, and the other stays
                    // null. prepare runs once before the first step.
                    if (in_saved_context == null)
                    {
                        //
                        if (in_user_req.get_u_req_type() == RCUserReqType.RC_USER_REQ_1459_UPLOAD_ARCH)
                        {
                            in_saved_context = new Cb1459OutContextUpload(db
                            , context
                            , TrGlobal.ProgDataAppDir
                            , (RCUserReq1459UploadArch)in_user_req.req_params
                            , null
                            , app_bank
                            , filial_bank
                            , in_user_req.req_guid
                            , res_out_dir
                            , in_cur_work_flow_type
                            );
                            //
                            in_saved_context.prepare();
                        } else if (in_user_req.get_u_req_type() == RCUserReqType.RC_USER_REQ_1459_RELOAD_ARCH)
                        {
                            in_saved_context = new Cb1459OutContextUpload(db
                            , context
                            , TrGlobal.ProgDataAppDir
                            , null
                            , (RCUserReq1459ReloadArch)in_user_req.req_params
                            , app_bank
                            , filial_bank
                            , in_user_req.req_guid
                            , res_out_dir
                            , in_cur_work_flow_type
                            );
                            //
                            in_saved_context.prepare();
                        }
                    }
                    else
                    {
                        // A resumed context only logs an info event tied to its request guid
                        // before continuing.
                        new REventReq(ELogLevel.UA_LOG_INFO, "1459_OUT (возобновление задачи)...", in_saved_context.get_rguid, false).log();
                    }
                    //
                    bool is_timeout_occured = false;
                    // oper performs one step and returns true while more remains. The loop stops
                    // once the time since tm_now exceeds the balancing iteration limit; for
                    // example, with a 30 second limit a step ending at 31 s breaks out and the
                    // context is kept for the next run.
                    while (in_saved_context.oper(selected_sign_context, sender_s_conf))
                    {
                        if ((DateTime.Now - tm_now).TotalSeconds > RCWorkBalancing.get_iter_sec())
                        {
                            is_timeout_occured = true;
                            break;
                        }
                    }
                    // The context is finished and released when the loop ended by itself or the
                    // context reports it has ended. A timed-out, unfinished context stays in the
                    // static field.
                    if (!is_timeout_occured || in_saved_context.is_ended())
                    {
                        in_saved_context.post_operation();
                        in_saved_context.clean_up();
                        in_saved_context = null;
                    }
                    retVal = true;
                }
            }
            catch(SystemException exLoc)
            {
                // Errors go to the request log when the context came from a user request, and to
                // the rule context when it is an autogen one. In either case the context is
                // cleaned up and dropped.
                new RexBaseException(exLoc);
                // если было сохранённое состояние - сохранять его не текущим
                if (in_saved_context != null)
                {
                    if (in_saved_context.is_autogen)
                    { 
                        new REventContext(context, ELogLevel.UA_LOG_ERROR, exLoc.Message).log();
                        new REventContext(context, ELogLevel.UA_LOG_WARN, "Некоторые файлы на отправку могли быть не выгружены, для оставшихся файлов - повторите операцию!").log();
                    } else
                    {
                        new REventReq(ELogLevel.UA_LOG_ERROR, exLoc.Message, in_saved_context.get_rguid, true).log();
                        new REventReq(ELogLevel.UA_LOG_WARN, "Некоторые файлы на отправку могли быть не выгружены, для оставшихся файлов - повторите операцию!", in_saved_context.get_rguid, false).log();
                    }
                    in_saved_context.clean_up();
                }
                in_saved_context = null;
                retVal = false;
                // Input files get the exception message as their reason text, and the rule ends
                // with an error result.
                f_recvr.set_input_rule_files_reason_text(exLoc.Message);
                context.set_last_rule_end_res(RCWorkContext.ELastRuleEndRes.LAST_RULE_RES_WAS_ERROR, exLoc.Message);
            }
            finally
            {
                // A false result clears the saved context. The signing context is created per run,
                // so it is closed here.
                if (retVal == false)
                {   in_saved_context = null;  }
                if (selected_sign_context != null)
                {
                    selected_sign_context.close_all();
                    selected_sign_context = null;
                }
            }
            } else
            {
                //
                // обработали существующее, далее нужно проверить использование механизма АВТОГЕН
                //
                RCWorkCalendar w_cal = TrGlobal.get_work_calendar();
                // Autogen runs only when this run had nothing to process and today is not a
                // holiday. The trigger masks for the two file kinds come from the FTS 1459
                // configuration.
                if (autogen_mode && !w_cal.is_holiday(DateTime.Now))
                {
                    Cb1459ReqGenerator req_gen = new Cb1459ReqGenerator(db);
                    req_gen.set_not_list(not_list);
                    string mess_info = "";
                    string mess_ntfy = "";
                    RCFts1459Config f1459_conf = new RCLocalDbConfig(db).get_current_fts1459_config();
                    var exec_res = req_gen.check_es_to_upload_out_arch(DateTime.Now, out mess_ntfy, out mess_info, f1459_conf.auto_upload_trigger_file_mask_dt, f1459_conf.auto_upload_trigger_file_mask_sf);
                    // Generator output is logged only if it returned info text; a false result
                    // logs it as a warning.
                    if (mess_info != "")
                    {
                        if (exec_res == true)
                        {
                            new REventContext(context, mess_ntfy, mess_info).log();
                        }
                        else
                        {
                            new REventContext(context, ELogLevel.UA_LOG_WARN, mess_ntfy, mess_info).log();
                        }
                    }
                }
                //
                //
                retVal = false;
                // This branch reports no new operation and returns false, even after the autogen
                // check ran.
                context.set_last_rule_end_res(RCWorkContext.ELastRuleEndRes.LAST_RULE_RES_NO_NEW_OP, "");
            }
            //
            s_proc.end_op();
            //
            return retVal;
        }
    }
    //
    public class InSmevFileEnumerator : RCFileEnumerator
    {
        /// <summary>
        /// The flow name, rule id and scan interval are only passed through to the SMEV dispatcher.
        /// </summary>
        protected string flow_name = "";
        //
        private int smev_scan_interval_sec;
        protected int rule_id;
        protected bool show_req_disp;
        //
        public InSmevFileEnumerator(bool show_rd, int _rule_id, string _flow_name, int smev_scan_interval_s)
        {
            smev_scan_interval_sec = smev_scan_interval_s;
            show_req_disp = show_rd;
            rule_id = _rule_id;
            flow_name = _flow_name;
        }
        //
        public override bool enum_files_by_mask(out string[] f_mas, string mask, string[] exclude_files, bool inversion_flag)
        {
            // No file names are ever returned. The call only runs the incoming SMEV dispatcher for
            // rule_id, and its success becomes both was_called and the return value.
            f_mas = new string[] { };
            //
            bool is_ok = RCSmevInReqDispatcher.try_run_smev_by_rule_id(show_req_disp, smev_scan_interval_sec, rule_id, flow_name);
            //
            was_called = is_ok;
            return is_ok;
        }
    }
}
