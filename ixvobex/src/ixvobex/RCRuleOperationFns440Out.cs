/*
 * Implements a rule operation that prepares outgoing documents for the tax service and packs them
 * into transport archives. The constructor and post_load_xml make sure there are five input
 * descriptors plus a result mask and a secondary backup mask. init_controls shows these on the
 * edit form, and save_from_controls_childs checks them before they are stored. try_run does the
 * work in a fixed order. It reads the archive mode and config, serves any pending user request
 * (resend, reference emulation, response or PB generation), and scans the SMEV fault directory
 * when idle. It then adds the work files to a Cb440OutContext and builds archives inside one
 * database transaction. Finally it copies the results out and deletes the inputs. Each of these
 * steps advances the "fns440_state_seq" sequence.
 */
using System;
using System.Collections.Generic;
using Npgsql;
using System.IO;

namespace ixvobex
{
    /// <summary>
    /// Rule operation with five ordered input descriptors. Index 0 holds the file list, 1 the
    /// crypto contact code, 2 the sender code, 3 the archive mode text and 4 the archive counter
    /// width. Every method below addresses them by these fixed indexes.
    /// </summary>
    class RCRuleOperationFns440Out : RCRuleOperationBase
    {
        /// <summary>
        /// Slots 3 and 4 are filled by helpers rather than inline, because post_load_xml calls the
        /// same helpers to complete configs that were saved with fewer parameters.
        /// </summary>
        public RCRuleOperationFns440Out()
        {
            op_name_idx = 19;
            op_info =
                "FNS440_OUT\r\n - обработка файлов по 440-П на отправку\r\n" +
                "Входные параметры:\r\n" +
                " параметр 1 - список файлов.\r\n" +
                "    Тип:Файловый, список.\r\n" +
                " параметр 2 - получатель СКЗИ-абонент (ФНС).\r\n" +
                "    Тип:Контакт\r\n" +
                " параметр 3 - код отправителя 7 цифр (3-9 БИК).\r\n" +
                "    Тип:строковый.\r\n"+
                "Результат:\r\n" +
                "    Тип:Файловый, список.\r\n" +
                "  путь назначения. задаётся\r\n" +
                "  через <RES_NAME>,<RES_EXT>";

            // Always five slots, and post_load_xml upgrades shorter saved arrays to this length.
            // init_controls and try_run read input_params[3] and [4] without checking the length
            // first.
            input_params = new RCOpArgDescriptor[5];
            input_params[0] = new RCOpArgDescriptor();
            input_params[0].arg_info = "входной список файлов. (маска)";
            input_params[0].arg_name = "Входной список файлов";
            input_params[0].arg_type = RCOpArgType.OP_ARG_TYPE_FILE;
            input_params[0].is_file_type = true;
            input_params[0].is_list = true;

            // The contact code is resolved in try_run through get_scontact_by_strcode, but only
            // for modes other than FNS_OUT_SMEV_6952_ONLY and FNS_OUT_SMEV_SEL_403.
            input_params[1] = new RCOpArgDescriptor();
            input_params[1].arg_info = "абонент-получатель для шифрования";
            input_params[1].arg_name = "абонент-получатель для шифрования";
            input_params[1].arg_type = RCOpArgType.OP_ARG_TYPE_AB_CRYPT;
            input_params[1].is_file_type = false;
            input_params[1].is_list = false;

            // Only the length of this text is checked on save, not that it is digits: 7 characters
            // normally, 4 in the SMEV 403 and 6952 modes. try_run passes it to the archiver and to
            // the reference emulators as this_contact_code.
            input_params[2] = new RCOpArgDescriptor();
            input_params[2].arg_info = "код отправителя (7 цифр, 3-9 разряды БИК банка)";
            input_params[2].arg_name = "код отправителя";
            input_params[2].arg_type = RCOpArgType.OP_ARG_TYPE_STRING;
            input_params[2].is_file_type = false;
            input_params[2].is_list = false;

            init_input_par_4();
            init_input_par_5();
            
            // At run time this mask must expand to exactly one path, and its directory must exist;
            // otherwise try_run throws.
            result = new RCOpArgDescriptor();
            result.arg_info = "маска пути файлов назначения";
            result.arg_name = "маска пути файлов назначения - задайте маску пути для конечных файлов отправки";
            result.arg_type = RCOpArgType.OP_ARG_TYPE_FILE;
            result.is_list = true;

            // An empty secondary mask turns off the per-file backup copy that try_run makes inside
            // the archive loop.
            result_secondary = new RCOpArgDescriptor();
            result_secondary.arg_info = "бэкап исходных файлов, маска пути файлов";
            result_secondary.arg_name = "бэкап исходных файлов, маска пути для сохранения файлов перед упаковкой в тр.архивы";
            result_secondary.arg_type = RCOpArgType.OP_ARG_TYPE_FILE;
            result_secondary.is_list = true;

            // Both flags start true. In try_run, flag_in_files_removed enables deleting the inputs
            // after success, and flag_may_block_process makes a run with no files report
            // LAST_RULE_RES_NO_NEW_OP.
            flag_in_files_removed = true;
            flag_may_block_process = true;
        }

        /// <summary>
        /// Defaults the archive mode to the text form of FNS_OUT_440_SEL. try_run turns the stored
        /// text back into the enum with StrToEFns440OptOutEsSorting.
        /// </summary>
        protected void init_input_par_4()
        {
            input_params[3] = new RCOpArgDescriptor();
            input_params[3].arg_info = "режим формирования архива";
            input_params[3].arg_name = "режим формирования архива";
            input_params[3].arg_type = RCOpArgType.OP_ARG_TYPE_STRING;
            input_params[3].is_file_type = false;
            input_params[3].is_list = false;
            // The default goes through EFns440OptOutEsSortingToStr so that it matches an entry of
            // enum_ens_440_out_es_sorting_str_list, which is the list the save check accepts.
            input_params[3].fill_param_value(FnsWorkFlow.EFns440OptOutEsSortingToStr(EFns440OptOutEsSorting.FNS_OUT_440_SEL));
        }

        /// <summary>
        /// Defaults the counter width to FNS_LOC_ARCH_MODE_SETTINGS. save_from_controls_childs
        /// rejects FNS_LOC_ARCH_MODE_8, so a stored value other than the default can only come from
        /// loaded data.
        /// </summary>
        protected void init_input_par_5()
        {
            input_params[4] = new RCOpArgDescriptor();
            input_params[4].arg_info = "разрядность счетчика архива";
            input_params[4].arg_name = "разрядность счетчика архива";
            input_params[4].arg_type = RCOpArgType.OP_ARG_TYPE_STRING;
            input_params[4].is_file_type = false;
            input_params[4].is_list = false;
            input_params[4].fill_param_value(FnsWorkFlow.ELocal440ArchModeToStr(EFns440LocalArchCounterMode.FNS_LOC_ARCH_MODE_SETTINGS));
        }

        /// <summary>
        /// In background mode try_run clears the input parameters instead of filling runtime
        /// values. It also always runs the SMEV fault-directory scan.
        /// </summary>
        public override bool is_background_mode_supported() { return true; }

        /// <summary>
        /// Brings loaded configs up to five descriptors. With three, the mode and counter get their
        /// defaults; with four, the stored mode is kept and only the counter is added. Example: a
        /// length-3 array becomes length 5 in the first branch, so the length-4 branch is skipped.
        /// At least three descriptors are expected, since the conversion below reads index 3.
        /// </summary>
        override public void post_load_xml()
        {
            if( input_params.Length == 3)
            {
                // Descriptor objects are shared with the old array, not cloned, so values loaded
                // earlier stay attached.
                RCOpArgDescriptor[] new_input_params = new RCOpArgDescriptor[5];
                new_input_params[0] = input_params[0];
                new_input_params[1] = input_params[1];
                new_input_params[2] = input_params[2];

                input_params = new_input_params;

                init_input_par_4();
                init_input_par_5();
            }

            if (input_params.Length == 4)
            {
                RCOpArgDescriptor[] new_input_params = new RCOpArgDescriptor[5];
                new_input_params[0] = input_params[0];
                new_input_params[1] = input_params[1];
                new_input_params[2] = input_params[2];
                new_input_params[3] = input_params[3];

                input_params = new_input_params;
                init_input_par_5();
            }

            // Converts a stored mode string in the older format. An empty return means the text
            // needs no change and it is left as it is.
            String new_st_value = FnsWorkFlow.OldStOutEsSortingTo2026(input_params[3].get_filled_text());
            if (new_st_value != "")
            {
                input_params[3].fill_param_value(new_st_value);
            }
        }

        /// <summary>
        /// Returns false no matter what the flag_may_block_process field holds; try_run reads the
        /// field directly.
        /// </summary>
        override public Boolean is_RO_flag_may_block_process()
        {
            return false;
        }

        /// <summary>
        /// Returns false no matter what the flag_in_files_removed field holds; the deletion step in
        /// try_run reads the field directly.
        /// </summary>
        override public Boolean is_RO_flag_in_files_removed()
        {
            return false;
        }

        /// <summary>
        /// The copy first gets constructor defaults, including both flags, and then the base-class
        /// copy is applied over them.
        /// </summary>
        override public RCRuleOperationBase create_copy()
        {
            RCRuleOperationFns440Out new_op = new RCRuleOperationFns440Out();
            new_op.copy_base_class_params_from(this);
            return new_op;
        }

        /// <summary>
        /// Controls are numbered 1 to 5 in descriptor order. The mode and counter controls get
        /// their string lists, so the user picks from the same lists the save checks compare
        /// against.
        /// </summary>
        override public void init_controls(CFormRuleOpEdit op_form)
        {
            op_form.Text = get_sdt_form_capture(op_form.op_n_pos);
            op_form.init_base_geometry();
            op_form.fill_extra_params_panel();

            op_form.fill_input_agr_ctrl(input_params[0], 1);
            op_form.fill_input_agr_ctrl(input_params[1], 2);
            op_form.fill_input_agr_ctrl(input_params[2], 3);
            op_form.fill_input_agr_ctrl(input_params[3], 4, false, false, false, FnsWorkFlow.enum_ens_440_out_es_sorting_str_list());
            op_form.fill_input_agr_ctrl(input_params[4], 5, false, false, false, FnsWorkFlow.enum_local_440_arch_mode());

            op_form.fill_result_panel(result);
            op_form.fill_result_secondary_panel(result_secondary);
        }

        //additional save checks
        override public Boolean save_from_controls_childs(CFormRuleOpEdit op_form, byte func1, byte func2, byte func3, PsDb db_conn, RCRule p_rule)
        {
            // The checks run in order and stop at the first failure: code length for the chosen
            // mode, a known mode, the input delay, the SMEV licence and then the counter width.
            // Each failure shows a message and returns false, so nothing is saved.
            List<String> arch_mode_strs = FnsWorkFlow.enum_ens_440_out_es_sorting_str_list();

            // Example: in FNS_OUT_SMEV_SEL_403 the code "1234" passes, while in FNS_OUT_440_SEL
            // the same code fails because it is not 7 characters long.
            if (input_params[3].get_filled_info_text() == FnsWorkFlow.EFns440OptOutEsSortingToStr(EFns440OptOutEsSorting.FNS_OUT_SMEV_6952_ONLY) ||
                input_params[3].get_filled_info_text() == FnsWorkFlow.EFns440OptOutEsSortingToStr(EFns440OptOutEsSorting.FNS_OUT_SMEV_SEL_403))
            {
                if( input_params[2].get_filled_text().Length != 4)
                {
                    base_utils.ShowErrorMessage("рег номер банка (в соотв. с КГРКО) - должен быть из 4 цифр!", "");
                    return false;
                }
            } else
            {
                if (input_params[2].get_filled_text().Length != 7)
                {
                    base_utils.ShowErrorMessage("код отправителя ( 3-9 разряды БИК) - должен быть из 7 цифр!", "");
                    return false;
                }
            }

            // Rejects mode text that is not exactly one of the enumerated strings, for example
            // text typed into the list control by hand.
            if ( !arch_mode_strs.Contains(input_params[3].get_filled_info_text()))
            {
                base_utils.ShowErrorMessage("Режим формирования архива - введено некорректное значение!", "");
                return false;
            }

            string par_pass_trouble = "";
            // The input file mask must carry a delay of at least 10 seconds, written as in the
            // message, for example "<< 10 sec".
            if (!op_form.check_delay_input_mask(10, out par_pass_trouble))
            {
                base_utils.ShowErrorMessage("В маске пути входных файлов необходимо задать задержку не менее 10 сек.\r\nНапример: C\\temp\\* << 10 sec", "");
                return false;
            }

            if (input_params[3].get_filled_info_text() == FnsWorkFlow.EFns440OptOutEsSortingToStr(EFns440OptOutEsSorting.FNS_OUT_SMEV_SEL) ||
                input_params[3].get_filled_info_text() == FnsWorkFlow.EFns440OptOutEsSortingToStr(EFns440OptOutEsSorting.FNS_OUT_SMEV_SEL_403) || 
                input_params[3].get_filled_info_text() == FnsWorkFlow.EFns440OptOutEsSortingToStr(EFns440OptOutEsSorting.FNS_OUT_SMEV_6952_ONLY) )
            {
                // All three SMEV modes need the LIC_FUNC2_SMEV bit in func2. FNS_OUT_440_SEL does
                // not need it.
                if ( (func2 & (byte)RCLicFunc.LIC_FUNC2_SMEV) == 0)
                {
                    base_utils.ShowErrorMessage("Лицензия не поддерживает расширение для СМЭВ!", "");
                    return false;
                }
            }


            // Compares the parsed enum rather than the raw text, so any text that
            // StrToEFns440OptOutEsSorting... rather StrLocal440ArchModeToE maps to
            // FNS_LOC_ARCH_MODE_8 is refused.
            if (FnsWorkFlow.StrLocal440ArchModeToE(input_params[4].get_filled_text()) == EFns440LocalArchCounterMode.FNS_LOC_ARCH_MODE_8)
            {
                base_utils.ShowErrorMessage("разрядность счетчика архива - в данной версии изменение параметра - не предусмотрено", "");
                return false;
            }

            return true;
        }

        protected bool flag_in_files_removed;
        protected bool flag_may_block_process;

        /// <summary>
        /// Returns true when the operation counts as done. Sources of work, in order: user requests
        /// for resend, reference emulation or response; PB generation, whose result entries are
        /// added to work_files; and the input files. An idle or background run may scan the SMEV
        /// fault directory. s_proc is reset at the start and closed with end_op at the end.
        /// </summary>
        override public Boolean try_run(RCWorkContext context, RCStrProcessor s_proc, RCFileRecoverer f_recvr, Boolean is_background_mode)
        {
            Boolean res;            
            res = false;

            // Clears s_proc state from the previous operation before this one fills runtime values
            // into it.
            s_proc.reset_for_new_op();

            PsDb db_con = context.get_db_con();

            RCFnsConfig fns_config = new RCLocalDbConfig(db_con).get_current_fns311440_config();
            String fns_mode_string = "";
            // The length guard leaves fns_mode_string empty when only three descriptors are
            // present; the parser then decides the mode from that empty text.
            if (input_params.Length > 3)
            {
                fns_mode_string = input_params[3].get_filled_text();
            }

            EFns440OptOutEsSorting fns_mode = FnsWorkFlow.StrToEFns440OptOutEsSorting(fns_mode_string);

            // One date, taken at midnight, is shared by the enumerator and by every
            // Cb440OutContext built below, so the whole run uses a single day.
            DateTime today = DateTime.Now.Date;
            // The enumerator is handed to fill_input_runtime_values. Its get_was_called_status
            // later decides the third constructor argument of the main archive context.
            cb_workflow.Cb440OutFileEnumerator this_bg_enum = new cb_workflow.Cb440OutFileEnumerator(today, fns_config, fns_mode, db_con);

            if (is_background_mode == false)
            {
                s_proc.fill_input_runtime_values(input_params, get_op_name(), flag_in_files_removed, flag_may_block_process,
                     f_recvr, null, this_bg_enum);
            }
            else
            {
                clear_input_params();
            }

            String[] work_files;
            // work_files can come back null or empty. The PB step may extend it, and the branch at
            // the end checks for both cases.
            input_params[0].get_rt_values(out work_files);

            String this_contact_code = input_params[2].get_filled_text();


            RCfData fdata = context.get_f_data();
            List<RCNotify> notify_list;
            // Only FNS 440 notifiers are collected. The same list goes to the fault scanner and to
            // the main archive context.
            fdata.get_active_notificators(out notify_list, RCNotifyType.NOTIFY_TYPE_FNS_440);

            // user_to_use_pass starts true. It becomes false only when the key decodes and
            // LIC_FUNC2_AGREEMENT is set in its second function byte. It is forced back to true if
            // the CRC of LicensedTo does not match or the validity date has passed. Example: bit
            // set, CRC matching and validity in the future gives false. While it is true,
            // set_auth_stop is called and the f_path_reserv update is skipped.
            Boolean user_to_use_pass = true;
            RCAuthConfig auth_config = new RCLocalDbConfig(db_con).get_current_auth_config();
            if (auth_config.EncodedKey != "")
            {
                byte[] lic_data = null;
                DateTime valid_to_dt;
                byte lic_data_f2 = 0;
                if (CRAuthModel.decode_key(auth_config.EncodedKey, out lic_data, out valid_to_dt, out lic_data_f2))
                {
                    if( (lic_data_f2 & (byte)RCLicFunc.LIC_FUNC2_AGREEMENT) > 0)
                    {
                        user_to_use_pass = false;
                    }
                }

                // The CRC check and the date check sit outside the decode branch, so they run even
                // when decode_key returns false.
                byte[] joined_crc;
                CRAuthModel.my_crc32(auth_config.LicensedTo, out joined_crc);
                if (CRAuthModel.compare_crc(joined_crc, lic_data) == false || DateTime.Now >= valid_to_dt)
                {
                    user_to_use_pass = true;
                }
            }


            // Picks the pending user request for the current mode from a chain of fallbacks, where
            // the first non-null result wins. FNS_OUT_440_SEL looks only at the PB send request,
            // SMEV_SEL falls back from the resend request to the PB request, and the 403 and 6952
            // modes each try three request types.
            RCUserReq req440_resend_req = null;

            if (fns_mode == EFns440OptOutEsSorting.FNS_OUT_SMEV_SEL)
            {
                req440_resend_req = context.get_last_user_req(RCUserReqType.RC_USER_REQ_440_RESEND_OUT_SMEV);
                if (req440_resend_req == null)
                {
                    req440_resend_req = context.get_last_user_req(RCUserReqType.RC_USER_REQ_PB_SMEV_SEND);         //запрос на повторную отправку уведомления (PB)
                }
            }
            else if (fns_mode == EFns440OptOutEsSorting.FNS_OUT_440_SEL)
            {
                req440_resend_req = context.get_last_user_req(RCUserReqType.RC_USER_REQ_PB_440_SEND);                 //запрос на повторную отправку уведомления (PB)
            }

            if (fns_mode == EFns440OptOutEsSorting.FNS_OUT_SMEV_SEL_403)
            {
                req440_resend_req = context.get_last_user_req(RCUserReqType.RC_USER_REQ_403_RESEND_OUT_SMEV);      // 4.0.3 - повторная отправка ответа на запрос 
                if (req440_resend_req == null)
                {
                    req440_resend_req = context.get_last_user_req(RCUserReqType.RC_USER_REQ_440_SMEV_403_ETALON_SEND);
                }
                if (req440_resend_req == null)
                {
                    req440_resend_req = context.get_last_user_req(RCUserReqType.RC_USER_REQ_403_SEND_RESP);      //ответ на результаты контрольного мероприят 1
                }
            }

            if (fns_mode == EFns440OptOutEsSorting.FNS_OUT_SMEV_6952_ONLY)
            {
                req440_resend_req = context.get_last_user_req(RCUserReqType.RC_USER_REQ_6952_RESEND_OUT_SMEV);
                if (req440_resend_req == null)
                {
                    req440_resend_req = context.get_last_user_req(RCUserReqType.RC_USER_REQ_6952_SMEV_ETALON_SEND);
                }
                if (req440_resend_req == null)
                {
                    req440_resend_req = context.get_last_user_req(RCUserReqType.RC_USER_REQ_6952_SEND_RESP);    //ответ на результаты контрольного мероприят 2 - 6952
                }
            }
            
            // Each "as" cast yields non-null only for the matching parameter type, so at most one
            // of these variables is set for a given request.
            RCUserReq440ResendSmev req_440_resend = null;
            RCUserReqPbSend req_pb_send = null;
            RCUserReqSmev403Etalon req_smev_403_etalon = null;
            RCUserReqSmev6952Etalon req_smev_6952_etalon = null;
            RCUserReqSendResponseSmev req_smev_403_resp_send = null;
            if (req440_resend_req != null)
            {
                req_440_resend = req440_resend_req.req_params as RCUserReq440ResendSmev;
                req_pb_send = req440_resend_req.req_params as RCUserReqPbSend;
                req_smev_403_etalon = req440_resend_req.req_params as RCUserReqSmev403Etalon;
                req_smev_6952_etalon = req440_resend_req.req_params as RCUserReqSmev6952Etalon;
                req_smev_403_resp_send = req440_resend_req.req_params as RCUserReqSendResponseSmev;
            }

            // PB requests are not handled here. They get their own context below so that their
            // results can feed into the normal file processing.
            if ( (req_440_resend != null) || (req_smev_403_etalon != null) || (req_smev_6952_etalon != null) || (req_smev_403_resp_send != null) )
            {
                // The third argument is true here, unlike in the main path, where it depends on
                // whether the enumerator was called.
                cb_workflow.Cb440OutContext context440 = new cb_workflow.Cb440OutContext(TrGlobal.ProgDataAppDir, db_con, true,
                    fns_config, today, fns_mode);

                String[] new_file_paths;
                // Expands the result mask with index 0 and expects exactly one path. An exception
                // thrown here is outside the later try block, so it leaves try_run directly.
                s_proc.fill_res_value(result, RCStrProcessor.EnStrProcType.STR_PROC_TYPE_N_ON_X, 0);
                result.get_rt_values(out new_file_paths);
                if (new_file_paths.Length != 1)
                {
                    throw new System.SystemException("Внутрення ошибка выполнения правила");
                }

                String this_file_path = new_file_paths[0];
                String this_file_dir = file_utils.get_directory_name(this_file_path);
                // A missing directory is only logged against the request guid. The request
                // processing below still runs.
                if (!Directory.Exists(this_file_dir))
                {
                    new REventReq(ELogLevel.UA_LOG_ERROR, "Путь для выгрузки файлов не найден (проверте правильность указания папок выгрузки):" + this_file_dir, 
                        req440_resend_req.req_guid, true).log();
                }

                if (req_440_resend != null)
                {
                    // Goes through the transaction ids in order and passes true for the last one.
                    // The loop stops at the first id whose resend returns false, so later ids are
                    // not attempted.
                    for (int this_tran_num = 0; this_tran_num < req_440_resend.tr_ids.Count; this_tran_num++)
                    {
                        Boolean this_arch_res = false;
                        if (req_440_resend.is_resend_arch)
                        {
                            this_arch_res = context440.resend_out_smev_arch(req_440_resend.tr_ids[this_tran_num],
                                req440_resend_req.req_guid, this_file_path, this_tran_num == (req_440_resend.tr_ids.Count - 1));

                            if (this_tran_num == (req_440_resend.tr_ids.Count - 1))
                            {
                                // After resending the last archive, the state sequence is advanced
                                // here in addition to the advance made after all requests.
                                db_con.get_seq_and_incr("fns440_state_seq");
                            }
                        }
                        else if (req_440_resend.is_send_ack)
                        {
                            // The acknowledgement path takes no destination path, unlike the
                            // archive resend above.
                            this_arch_res = context440.resend_ack_out(req_440_resend.tr_ids[this_tran_num],
                                req440_resend_req.req_guid, this_tran_num == (req_440_resend.tr_ids.Count - 1));
                        }


                        if (this_arch_res == false)
                        {
                            break;
                        }
                    }
                }

                // Reference emulation for the 403 form. It logs an error on failure or a notice on
                // success, but only when the call returned a non-empty message.
                if(req_smev_403_etalon != null)
                {
                    String etalon_form_name = "ЕНС 4.0.3 -Передача транспортных контейнеров, содержащих документы, формируемые кредитными организациями, в ФНС России";
                    string msg = "";

                    if (!context440.send_ens_403_emul_out(out msg, this_contact_code))
                    {
                        if (msg != "")
                        {
                            new REventContext(context, ELogLevel.UA_LOG_ERROR, "Ошибка при формировании эталонного запроса",
                                "Ошибка при формировании эталонного запроса на ФНС:" + msg).log();
                        }
                    }
                    else
                    {
                        if (msg != "")
                        {
                            new REventContext(context, "Сформирован эталонный запрос-эмулятор на ФНС...",
                                "Сформирован эталонный запрос-эмулятор на ФНС, вид сведений - \"" + etalon_form_name + "\"\r\n" + msg).log();
                        }
                    }
                }

                if (req_smev_6952_etalon != null)
                {
                    // use_wrong_scenario selects both the emulator behaviour and the label shown
                    // in the success notice.
                    string scenario_str = "(сценарий вариант 1)";
                    if (req_smev_6952_etalon.use_wrong_scenario)
                    {
                        scenario_str = "(сценарий вариант 2)";
                    }
                    String etalon_form_name = "6952-у Контрольные мероприятия ФНС России";
                    string msg = "";

                    if (!context440.send_ens_6952_emul_out(out msg, this_contact_code, req_smev_6952_etalon.use_wrong_scenario))
                    {
                        if (msg != "")
                        {
                            new REventContext(context, ELogLevel.UA_LOG_ERROR, "Ошибка при формировании эталонного запроса",
                                "Ошибка при формировании эталонного запроса на ФНС:" + msg).log();
                        }
                    }
                    else
                    {
                        if (msg != "")
                        {
                            new REventContext(context, "Сформирован эталонный запрос-эмулятор на ФНС...",
                                "Сформирован эталонный запрос-эмулятор на ФНС " + scenario_str + ", вид сведений - \"" + etalon_form_name + "\"\r\n" + msg).log();
                        }
                    }
                }

                if(req_smev_403_resp_send != null)
                {
                    // Sends the prepared response with the request's archive name, client id,
                    // request id and error text. Its result is not checked.
                    context440.send_user_response_out(req_smev_403_resp_send.arch_f_name, req_smev_403_resp_send.client_id, req_smev_403_resp_send.zapr_id, req_smev_403_resp_send.err_msg);
                }

                // Temporary files of the request context are removed, and the state sequence is
                // advanced once for the whole request branch.
                context440.clear_tmp_files();
                db_con.get_seq_and_incr("fns440_state_seq");

            }

            // Starts as an empty list, so the pb_errors.Count checks below are valid even when
            // there was no PB request.
            List<String> pb_errors = new List<String>();
            if (req_pb_send != null)
            {
                cb_workflow.Cb440OutContext context440 = new cb_workflow.Cb440OutContext(TrGlobal.ProgDataAppDir, db_con, true,
                    fns_config, today, fns_mode);


                // The third argument is true unless the request sets no_terminate. The returned
                // strings are appended to work_files and fed to add_source_doc, so they are
                // handled as file paths.
                pb_errors = context440.generate_pb_files(req_pb_send.pb_list,
                    req440_resend_req.req_guid, (req_pb_send.no_terminate==false));

                if( pb_errors.Count > 0)
                {
                    // Example: two work files and one PB entry give a three-element array with the
                    // PB entry at index 2. With no work files, the PB entries alone become
                    // work_files.
                    if( work_files != null && work_files.Length > 0)
                    {
                        String[] new_work_files;
                        new_work_files = new String[work_files.Length + pb_errors.Count];
                        int this_index;
                        for (this_index = 0; this_index < work_files.Length; this_index++)
                        {
                            new_work_files[this_index] = work_files[this_index];
                        }

                        for (int pb_idx = 0; pb_idx < pb_errors.Count; pb_idx++)
                        {
                            new_work_files[this_index++] = pb_errors[pb_idx];
                        }

                        work_files = new_work_files;
                    }
                    else
                    {
                        work_files = pb_errors.ToArray();
                    }
                }

                context440.clear_tmp_files();
            }

            // The fault scan runs only when there are no work files or when running in the
            // background. It needs CBA archive mode and a configured out-message directory for the
            // current mode. FNS_OUT_440_SEL never scans.
            if (work_files == null || work_files.Length == 0 || is_background_mode == true)
            {
                bool out_scan_for_440 = false;
                bool out_scan_for_smev_403 = false;
                bool out_scan_for_smev_6952 = false;

                if (fns_mode == EFns440OptOutEsSorting.FNS_OUT_SMEV_SEL)
                {
                    if (fns_config.smev_out_arch_mode == EFns440OptArchModeSMEV.FNS_OUT_ARCH_MODE_SMEV_CBA)
                    {
                        if (fns_config.smev_cba_out_msg_dir != "")
                        {
                            out_scan_for_440 = true;
                        }
                    }
                }

                if (fns_mode == EFns440OptOutEsSorting.FNS_OUT_SMEV_SEL_403)
                {
                    if (fns_config.smev_out_arch_mode == EFns440OptArchModeSMEV.FNS_OUT_ARCH_MODE_SMEV_CBA)
                    {
                        if (fns_config.smev_ens403_cba_out_msg_dir != "")
                        {
                            out_scan_for_smev_403 = true;
                        }
                    }
                }

                if (fns_mode == EFns440OptOutEsSorting.FNS_OUT_SMEV_6952_ONLY)
                {
                    if (fns_config.smev_out_arch_mode == EFns440OptArchModeSMEV.FNS_OUT_ARCH_MODE_SMEV_CBA)
                    {
                        if (fns_config.get_smev_6952_cba_out_msg_dir != "")
                        {
                            out_scan_for_smev_6952 = true;
                        }
                    }
                }

                if ( out_scan_for_440 || out_scan_for_smev_403 || out_scan_for_smev_6952)
                {
                    // The two flags tell the scanner whether the scan is for the 403 or the 6952
                    // directory; for SMEV_SEL both are false.
                    cb_workflow.Cb440OutSmevFaultContext fault_context = new cb_workflow.Cb440OutSmevFaultContext(db_con, out_scan_for_smev_403, out_scan_for_smev_6952);
                    fault_context.set_notify_list(notify_list);
                    fault_context.scan_out_msg_dir(context.get_curr_rule_id());
                }
            }

            if (work_files != null && work_files.Length > 0)
            {
                //определить контакт получателя
                RCSignaContact this_contact = null;

                // The crypto contact is looked up only outside the 403 and 6952 modes. In those
                // modes archiving goes ahead with a null contact.
                if (fns_mode != EFns440OptOutEsSorting.FNS_OUT_SMEV_6952_ONLY &&
                    fns_mode != EFns440OptOutEsSorting.FNS_OUT_SMEV_SEL_403)
                {
                    this_contact = fdata.get_scontact_by_strcode(input_params[1].get_filled_text());
                    if (this_contact != null)
                    {
                        this_contact.cache_s_conf(fdata);
                    }
                }

                NpgsqlTransaction a_transaction;
                a_transaction = null;

                try
                {
                    // The success counter is raised before any file is processed, so it is counted
                    // even if a later step throws.
                    context.inc_succ_op_count();
                    context.flush_virtual_events();

                    // A missing contact is fatal only for SMEV_SEL and 440_SEL. The throw is
                    // caught below, which records the rule as failed.
                    if (this_contact == null)
                    {
                        if( fns_mode == EFns440OptOutEsSorting.FNS_OUT_SMEV_SEL ||
                            fns_mode == EFns440OptOutEsSorting.FNS_OUT_440_SEL)
                        {
                            throw new System.SystemException("Не удаётся идентифицировать получателя в имеющихся СКЗИ.");
                        }

                    }

                    // Passes true for the third argument only when the enumerator was never called
                    // during input filling.
                    cb_workflow.Cb440OutContext context440 = new cb_workflow.Cb440OutContext(TrGlobal.ProgDataAppDir,
                        db_con, this_bg_enum.get_was_called_status() == false, fns_config, today,
                        fns_mode);

                    if (pb_errors.Count > 0)
                    {
                        context440.set_pb_error_files(pb_errors);
                    }

                    // Set when the licence check above did not clear user_to_use_pass.
                    if (user_to_use_pass)
                    {
                        context440.set_auth_stop();
                    }

                    context440.set_notify_list(notify_list);

                    List<REventRuleFileError> move_fails;
                    move_fails = new List<REventRuleFileError>();
                    String[] new_file_paths;

                    // res is set true for each file. A failed add is recorded in move_fails.
                    // Without rule file backup, the first failure sets res false, records the
                    // error and stops the loop; a false res then skips the input deletion further
                    // down.
                    for (int fidx = 0; fidx < work_files.Length; fidx++)
                    {
                        String file_err;
                        Boolean file_add_res = context440.add_source_doc(work_files[fidx], out file_err);
                        res = true;
                        if ( file_add_res == false)
                        {
                            move_fails.Add(new REventRuleFileError(f_recvr, context,
                                file_err, work_files[fidx]));
                    
                            if (context.get_rule_use_file_backup() == false)
                            {
                                res = false;
                                context.set_last_rule_end_res(RCWorkContext.ELastRuleEndRes.LAST_RULE_RES_WAS_ERROR, file_err);
                                break;
                            }
                        }
                    }

                    // Sorting runs once, after all sources have been added and before any archive
                    // is built.
                    context440.sort_input_files2();

                    // Any failure in the single-path or directory checks throws before the
                    // transaction starts. The catch block then records the message for the input
                    // files.
                    s_proc.fill_res_value(result, RCStrProcessor.EnStrProcType.STR_PROC_TYPE_N_ON_X, 0);
                    result.get_rt_values(out new_file_paths);

                    if (new_file_paths.Length != 1)
                    {
                        throw new System.SystemException("Внутрення ошибка выполнения правила");
                    }

                    String dest_file_path = new_file_paths[0];
                    String dest_file_dir = file_utils.get_directory_name(dest_file_path);
                    if (!Directory.Exists(dest_file_dir))
                    {
                        throw new System.SystemException("Путь для выгрузки файлов не найден (проверте правильность указания папок выгрузки):"
                            + dest_file_dir);
                    }

                    // The database error check can add entries to move_fails, and those entries
                    // are logged only after the commit.
                    context440.scan_input_for_db_errors(context, f_recvr, move_fails);

                    List<cb_workflow.CbDocEvtParams> event_list;
                    List<FnsDocRequistes> created_f_data;
                    // One transaction covers all archives from this run. arch_tran_tmp returns
                    // true for each archive it builds and hands back that archive's events and
                    // created file records.
                    a_transaction = db_con.begin_transaction(false);
                    while (context440.arch_tran_tmp(this_contact, this_contact_code, s_proc, 
                        out event_list, out created_f_data))
                    {
                        new REventFnsFileOut(context, this, event_list).log();

                        // The backup mask is expanded separately for each created file.
                        // RCRuntimeStore supplies that file's name, root document name, tax
                        // number, date and transport short name as mask variables.
                        if (result_secondary.get_filled_text() != "")
                        {
                            for (int created_idx = 0; created_idx < created_f_data.Count; created_idx++)
                            {
                                String full_content_file_name = created_f_data[created_idx].full_file_name;
                                String file_tr_backup_name = "";
                                if (created_f_data[created_idx].tran_file_data != null)
                                {
                                    file_tr_backup_name = created_f_data[created_idx].tran_file_data.short_f_name_woe;
                                }

                                RCRuntimeStore res_second_var_val =
                                    new RCRuntimeStore(Path.GetFileName(full_content_file_name),
                                    created_f_data[created_idx].root_doc_name,
                                    created_f_data[created_idx].nalog_number,
                                    created_f_data[created_idx].root_doc_date,
                                    file_tr_backup_name);

                                String[] sec_file_paths;
                                s_proc.fill_res_value(result_secondary, RCStrProcessor.EnStrProcType.STR_PROC_TYPE_N_ON_X, 0, res_second_var_val);
                                result_secondary.get_rt_values(out sec_file_paths);

                                // Each expansion must yield exactly one path, and its directory
                                // must exist. Otherwise an exception leaves the loop and the
                                // transaction is rolled back.
                                if (sec_file_paths.Length != 1)
                                {
                                    throw new System.SystemException("Внутренняя ошибка выполнения правила");
                                }

                                String sec_file_dest_dir = file_utils.get_directory_name(sec_file_paths[0]);
                                if (!Directory.Exists(sec_file_dest_dir))
                                {
                                    throw new System.SystemException("Путь для выгрузки файлов не найден (проверте правильность указания папок выгрузки):"
                                        + sec_file_dest_dir);
                                }

                                String dest_full_content_file_name =
                                    Path.Combine(sec_file_dest_dir, Path.GetFileName(full_content_file_name));

                                try
                                {
                                    // The copy overwrites any existing backup. A failed copy is
                                    // only logged and does not stop archiving.
                                    File.Copy(full_content_file_name, dest_full_content_file_name, true);
                                }
                                catch (Exception ex)
                                {
                                    new REvent(ex).log();
                                }

                                // Stores the backup directory on the file row only when
                                // user_to_use_pass is false.
                                if (user_to_use_pass == false)
                                {
                                    db_con.do_command_query_par("UPDATE s_fns_files SET f_path_reserv = :param01 where file_id="
                                        + created_f_data[created_idx].get_db_id().ToString(),
                                        new string[]{
                                            Path.GetDirectoryName(dest_full_content_file_name)
                                        }, true, false);
                                }

                            }
                        }

                    }

                    // Clearing the reference after the commit keeps the finally block from rolling
                    // back a transaction that has already been committed.
                    db_con.commit_transaction(a_transaction);
                    a_transaction = null;

                    for (int move_err_idx = 0; move_err_idx < move_fails.Count; move_err_idx++)
                    {
                        move_fails[move_err_idx].log();
                    }

                    
                    String bprev_copy_f;
                    cb_workflow.RCSmevOutMsgInfo new_bprev_copy_inf;

                    // copy_tran_res copies one finished archive per call to the destination path
                    // and returns false when none are left. Each copy is logged with its SMEV
                    // message info.
                    while (context440.copy_tran_res(dest_file_path, out bprev_copy_f,
                        out new_bprev_copy_inf))
                    {
                        new REventFnsFileOut(context, this, bprev_copy_f, new_bprev_copy_inf).log();
                    }

                    // The state sequence is advanced after the temporary files are removed, which
                    // marks the end of this run's archive output.
                    context440.clear_tmp_files();
                    db_con.get_seq_and_incr("fns440_state_seq");

                    // Every result file of the context is added to s_proc statistics before the
                    // notifier statistics are flushed.
                    for (int this_res = 0; this_res < context440.result_files.Count; this_res++)
                    {
                        s_proc.add_result_stat(context440.result_files[this_res]);
                    }

                    context440.flush_note_stat_data();

                    // Inputs are deleted only when res is still true and the flag is set. With
                    // rule file backup they go through make_safe_delete, otherwise through
                    // File.Delete. One delete event then covers the whole list.
                    if (res == true)
                    {
                        for (int fidx = 0; fidx < work_files.Length; fidx++)
                        {
                            if (flag_in_files_removed)
                            {
                                if (File.Exists(work_files[fidx]) == true)
                                {
                                    if (context.get_rule_use_file_backup())
                                    {
                                        f_recvr.make_safe_delete(work_files[fidx]);
                                    }
                                    else
                                    {
                                        File.Delete(work_files[fidx]);
                                    }
                                }
                            }
                        }

                        if (flag_in_files_removed)
                        {
                            REventFileDel.REventFileDel_generate(work_files, context, "");
                        }
                    }
                    res = true;
                }
                catch (System.SystemException ex)
                {
                    new RexBaseException(ex);
                    res = false;
                    f_recvr.set_input_rule_files_reason_text(ex.Message);

                    context.set_last_rule_end_res(RCWorkContext.ELastRuleEndRes.LAST_RULE_RES_WAS_ERROR, ex.Message);
                }
                finally
                {
                    // a_transaction is non-null only when an exception happened between
                    // begin_transaction and the commit.
                    if (a_transaction != null)
                    {
                        db_con.rollback_transaction(a_transaction, true);
                    }
                }
            }
            else
            {
                // With no work files, flag_may_block_process decides the result: false with
                // LAST_RULE_RES_NO_NEW_OP, or true when the flag is cleared.
                if (flag_may_block_process)
                {
                    res = false;
                    context.set_last_rule_end_res(RCWorkContext.ELastRuleEndRes.LAST_RULE_RES_NO_NEW_OP);
                }
                else
                {
                    res = true;
                }
            }

            // Reached on every return path through the main branch, including the caught-exception
            // case. Exceptions thrown outside the try block skip it.
            s_proc.end_op();
            return res;
        }

    }
}
