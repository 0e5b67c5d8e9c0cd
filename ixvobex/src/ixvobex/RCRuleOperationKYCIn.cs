/*
 * Unpacks incoming KYC transport packages, taking them either from a list of input files or from
 * property ids gathered while the inputs are filled, and can delete the input files afterwards.
 * The constructor and post_load_xml keep input_params at two descriptors, the file list and the
 * recipient, which init_controls and try_run read by position. When the editor saves the
 * operation, check_and_update_in_rules_for_kyc makes sure an incoming tr_rules row exists.
 * check_after_select allows the operation only for a qualifying stored auth key and an updated
 * database. try_run fills runtime values, resolves the recipient, checks the output directory and
 * processes each input, and in its finally block sends notifications and clears temporary
 * directories.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.IO;
using Npgsql;

namespace ixvobex
{
    class RCRuleOperationKYCIn: RCRuleOperationBase
    {
        /// <summary>
        /// Assigned to op_name_idx by the constructor, so every instance carries the same index.
        /// </summary>
        public const int OP_NAME_INDEX = 33;
        public RCRuleOperationKYCIn()
        {
            op_name_idx = OP_NAME_INDEX;
            // The help text is a single string with CRLF line breaks; it says the result path is
            // built from the RES_NAME and RES_EXT placeholders.
            op_info = "KYC_IN\r\n" +
                        " - распаковка транспортного конверта KYC\r\n" +
                        "Входные параметры:\r\n" +
                        " параметр 1 - список файлов.\r\n"+
                        "    Тип:Файловый, список.\r\n" +
                        "Результат:\r\n" +
                        "    Тип:Файловый, список.\r\n" +
                        "  путь назначения. задаётся\r\n" +
                        "  через <RES_NAME>,<RES_EXT>";
            // Slot 0 holds the file list and slot 1 the recipient; init_controls, try_run and
            // post_load_xml depend on this order.
            input_params = new RCOpArgDescriptor[2];
            input_params[0] = new RCOpArgDescriptor();
            input_params[0].arg_info = "входной список файлов. (маска)";
            input_params[0].arg_name = "Входной список файлов";
            input_params[0].arg_type = RCOpArgType.OP_ARG_TYPE_FILE;
            input_params[0].is_file_type = true;
            input_params[0].is_list = true;
            // Only slot 0 gets a default value; slot 1 starts without one, and empty recipient
            // text means try_run looks up no contact.
            input_params[0].fill_param_value("<P5_IN:ПЗСК>");
            input_params[1] = new RCOpArgDescriptor();
            input_params[1].arg_info = "Абонент-получатель";
            input_params[1].arg_name = "Абонент-получатель";
            input_params[1].arg_type = RCOpArgType.OP_ARG_TYPE_AB_CRYPT;
            input_params[1].is_file_type = false;
            input_params[1].is_list = false;
          
            // try_run expands this descriptor and keeps only the directory part of its single
            // value as the output path.
            result = new RCOpArgDescriptor();
            result.arg_info = "маска файла пути назначения ";
            result.arg_name = "маска файла пути назначения";
            result.arg_type = RCOpArgType.OP_ARG_TYPE_FILE;
            result.is_list = true;
         
            // try_run reads both flags: the first makes it delete each processed input file, and
            // the second makes an empty input end with LAST_RULE_RES_NO_NEW_OP and a false result.
            flag_in_files_removed = true;
            flag_may_block_process = true;
        }
        public override void post_load_xml()
        {
            // A configuration loaded with only the file-list descriptor is widened to two slots:
            // slot 0 is kept and a recipient descriptor matching the constructor's is added, so
            // later input_params[1] reads stay in range. Any other length is left as it is.
            if (input_params.Length == 1)
            {
                RCOpArgDescriptor []new_input_params = new RCOpArgDescriptor[2];
                new_input_params[0] = input_params[0];
                new_input_params[1] = new RCOpArgDescriptor();
                new_input_params[1].arg_info = "Абонент-получатель";
                new_input_params[1].arg_name = "Абонент-получатель";
                new_input_params[1].arg_type = RCOpArgType.OP_ARG_TYPE_AB_CRYPT;
                new_input_params[1].is_file_type = false;
                new_input_params[1].is_list = false;
                input_params = new_input_params;
            }
        }
        public override bool is_RO_flag_may_block_process()
        {
            return true;
        }
        /// <summary>
        /// Reports false regardless of flag_in_files_removed, which try_run checks on its own.
        /// </summary>
        public override bool is_RO_flag_in_files_removed()
        {
            return false;
        }

        public override RCRuleOperationBase create_copy()
        {
            // The new instance builds its default descriptors in its constructor, and
            // copy_base_class_params_from then copies over this instance's base-class state.
            RCRuleOperationKYCIn retRule = new RCRuleOperationKYCIn();
            retRule.copy_base_class_params_from(this);
            return retRule;
        }
        /// <summary>
        /// Looks up the incoming (io_type 0) tr_rules row with the fixed name. If there is none, it
        /// inserts one using the P5 account map config; otherwise it only sets that row's pr column
        /// to 10000. err_msg stays empty unless the node lookup for the insert reports an error.
        /// </summary>
        public void check_and_update_in_rules_for_kyc(PsDb db_conn, out string err_msg)
        {
            err_msg = "";
            NpgsqlDataReader r = null;
            r = null;
            int rule_id = -1;
            db_conn.do_exec_query("SELECT \"id\" FROM tr_rules WHERE name = 'ПЗСК' AND io_type=0 ",out r,true,true);
            // Only the first matching row is read, so if several rules share the name, only that
            // one is updated.
            if (r.Read())
            {
                rule_id = (int)r["id"];
            }
            r.Close();
            // rule_id stays -1 when the query returned no row, which selects the insert branch.
            if (rule_id < 0)
            {
                /* insert */
                long new_rule_id = db_conn.get_seq_and_incr("tr_rules_id_seq", true);
                string filter_params = "";
                string action_params = "";
                string node_param= "";
                lkcb_workflow.RCP5AccMapConfig cfg = (new RCLocalDbConfig(db_conn)).get_current_p5_acc_map_config();
                bool was_error = false;
                bool was_warn=false;
                // The node id is looked up for the value 1002u. An error returns with err_msg set
                // and nothing inserted, and a warning alone is ignored.
                node_param= cfg.get_node_id_for_otch_type(db_conn, 1002u, out was_warn, out was_error, false);
                if (was_error)
                {
                    err_msg = "В ВПБР клиенте не настроены учетные записи для работы с порталом ЕПВВ!";
                    return;
                }
                lkcb_workflow.RCP5TranInterHelper.get_in_rule_parameters("Zadacha_130", out action_params, out filter_params);
                String str = "'ПЗСК'";
                // The node, action and filter values bind to :param01, :param02 and :param03 in
                // array order; the id from tr_rules_id_seq, the name, pr 10000, active true and
                // io_type 0 are written into the SQL text.
                db_conn.do_command_query_par("INSERT INTO public.tr_rules(" +
                    "id, tr_node_id,  action_param, pr,  active,name,filter_param,io_type) " +
                    "VALUES(" + new_rule_id.ToString() + ", :param01, :param02, 10000, true, "+ str + ", :param03,0 )", new string[]{ node_param, action_params, filter_params },true,true);
            }
            else
            {
                /* just update pr */
                db_conn.do_command_query("UPDATE tr_rules SET pr=10000 WHERE id=" + rule_id.ToString(), true,true);
            }
        }

        /// <summary>
        /// Runs the tr_rules check on save; an error message is shown to the user and false is
        /// returned.
        /// </summary>
        public override bool save_from_controls_childs(CFormRuleOpEdit op_form, byte func1, byte func2, byte func3, PsDb db_conn, RCRule p_rule)
        {
            string err_msg = "";
            check_and_update_in_rules_for_kyc(db_conn, out err_msg);
            if (err_msg!="")
            {
                base_utils.ShowErrorMessage(err_msg, "");
                return false;
            }
            return true;
        }
        public override bool check_after_select(out string err_msg, PsDb db)
        {
            err_msg = "";
            // The operation starts out restricted. The restriction is lifted only when the encoded
            // key decodes with bit 128 set in its flag byte, its checksum matches the CRC32 of
            // LicensedTo, and its date is still ahead of now. When db is null, nothing is checked
            // and the restriction message is returned.
            bool is_restricted = true;
            if (db != null)
            {
                RCAuthConfig auth_cfg = (new RCLocalDbConfig(db)).get_current_auth_config();
                if (auth_cfg.EncodedKey != "")
                {
                    byte[] dk = null;
                    DateTime dtm;
                    byte f;
                    if (CRAuthModel.decode_key(auth_cfg.EncodedKey, out dk, out dtm, out f))
                    {
                        if ((f & 128) > 0)
                        {
                            is_restricted = false;
                        }
                    }
                    byte[] dkt;
                    CRAuthModel.my_crc32(auth_cfg.LicensedTo, out dkt);
                    // Even after the flag check passes, a checksum mismatch or a date at or before
                    // now sets the restriction again.
                    if (!CRAuthModel.compare_crc(dkt, dk) || DateTime.Now >= dtm)
                    {
                        is_restricted = true;
                    }
                }
                // An unrestricted key still fails if the database lacks the transport module, and
                // this message is returned instead of the restriction one.
                if (!is_restricted && !RCP5UpdaterTr.is_rc_tran_module_exists(db, false))
                {
                    err_msg = "База данных не обновлена для работы с транспортным модулем!";
                    return false;
                }
            }
            if (is_restricted)
            {
                err_msg = "Не поддерживается для данного типа лицензии";
                return false;
            }
            return true;
        }
        public override void init_controls(CFormRuleOpEdit op_form)
        {
            op_form.Text = get_sdt_form_capture(op_form.op_n_pos);
            op_form.init_base_geometry(0);
            op_form.fill_extra_params_panel();
            op_form.fill_input_agr_ctrl(input_params[0], 1, false, false, false, null, null);
            // The recipient slot goes to position 2 with its three boolean options on, while the
            // file slot at position 1 has them off.
            op_form.fill_input_agr_ctrl(input_params[1], 2, true,true,true, null, null);
            op_form.fill_result_panel(result);
        }
        /// <summary>
        /// Returns true when at least one file or property id is processed with no exception. Any
        /// SystemException gives false and records its message as the rule's error. With nothing to
        /// process, it returns false and records LAST_RULE_RES_NO_NEW_OP if the operation may
        /// block, and true otherwise.
        /// </summary>
        public override bool try_run(RCWorkContext context, RCStrProcessor s_proc, RCFileRecoverer f_recvr, bool is_background_mode)
        {
            bool retRes = false;
            RCStrProcessor str_proc = s_proc;
            RCFileRecoverer file_recoverer = f_recvr;
            RCWorkContext cntx = context;
            str_proc.reset_for_new_op();
            List<long> prop_ids = new List<long>();
            PsDb db_conn = cntx.get_db_con();
            // Fills the runtime values of both slots and collects any property ids into prop_ids;
            // the file names are read from slot 0 afterwards.
            str_proc.fill_input_runtime_values(input_params, get_op_name(), flag_in_files_removed, flag_may_block_process, file_recoverer, null, null, prop_ids);
            string[] file_names = null;
            input_params[0].get_rt_values(out file_names);
            RCfData context_f_data = cntx.get_f_data();
            RCCryptoContact recipient = null;
            // A non-empty recipient text that finds no contact is only raised as an exception
            // inside the try block below, so it is handled like any other processing error.
            if (input_params[1].get_filled_text() != "")
            {
                recipient = context_f_data.get_crypto_contact_by_strcode(input_params[1].get_filled_text());
            }
            lkcb_workflow.CbKycInContext kyc_context = null;
            // Either source is enough on its own to start processing, for example no files but one
            // property id.
            if ((file_names != null && file_names.Length != 0) || prop_ids.Count > 0)
            {
                try
                {
                    if (recipient == null && input_params[1].get_filled_text() != "")
                    {
                        throw new SystemException("Не удаётся идентифицировать отправителя получателя в имеющихся СКЗИ.");
                    }

                    List<RCNotify> notifs = null;
                    context_f_data.get_active_notificators(out notifs, RCNotifyType.NOTIFY_TYPE_KYC);
                    // The success counter is incremented before any input is processed, so it
                    // rises even if processing then throws.
                    cntx.inc_succ_op_count();
                    cntx.flush_virtual_events();
                    str_proc.fill_res_value(result, RCStrProcessor.EnStrProcType.STR_PROC_TYPE_N_ON_X, 0, null, false);
                    string res = "";
                    result.get_rt_single_value(out res);
                    // An empty result leaves res empty and skips the existence check; otherwise
                    // only its directory part must exist.
                    if (res != "")
                    {
                        res = file_utils.get_directory_name(res);
                        if (!Directory.Exists(res))
                        {
                            throw new SystemException("Путь для выгрузки файлов - не найден (проверте правильность указания папок выгрузки):" + res);
                        }
                    }
                    kyc_context = new lkcb_workflow.CbKycInContext(db_conn, TrGlobal.ProgDataAppDir, cntx, res);
                    kyc_context.set_notify_list(notifs);
                    if (file_names != null)
                    {
                        for (int i = 0; i < file_names.Length; i++)
                        {
                            List<string> res_print_stat = new List<string>();
                            // Each file is processed with the current time and two empty strings,
                            // and its status lines are added to the operation statistics.
                            kyc_context.process_new_zip_file(file_names[i], res_print_stat, DateTime.Now, "", "",recipient);
                            // One value of s_kyc_inbox_state_seq is consumed per file; the
                            // returned value is not kept.
                            db_conn.get_seq_and_incr("s_kyc_inbox_state_seq", true);
                            for (int j = 0; j < res_print_stat.Count; j++)
                            {
                                str_proc.add_result_stat(res_print_stat[j]);
                            }
                            if (flag_in_files_removed)
                            {
                                // With file backup, the recoverer's make_safe_delete is used,
                                // otherwise File.Delete; either way a deletion event is logged.
                                if (cntx.get_rule_use_file_backup())
                                {
                                    file_recoverer.make_safe_delete(file_names[i]);
                                }
                                else
                                {
                                    File.Delete(file_names[i]);
                                }
                                (new REventFileDel(file_names[i], cntx)).log();
                            }
                            retRes = true;
                        }
                    }
                    // Property ids are handled after all the files. This overload returns the
                    // status list through an out parameter, replacing the list created just above.
                    for (int i = 0; i < prop_ids.Count; i++)
                    {
                        List<string> res_print_stat = new List<string>();
                        kyc_context.process_new_zip_file(prop_ids[i], out res_print_stat, recipient);
                        for (int j = 0; j < res_print_stat.Count; j++)
                        {
                            str_proc.add_result_stat(res_print_stat[j]);
                        }
                        retRes = true;
                    }
                }
                catch (SystemException ex)
                {
                    // The exception is wrapped in a RexBaseException that is neither stored nor
                    // thrown; its message then goes to the recoverer and becomes the rule's error
                    // result.
                    new RexBaseException(ex);
                    retRes = false;
                    file_recoverer.set_input_rule_files_reason_text(ex.Message);
                    cntx.set_last_rule_end_res(RCWorkContext.ELastRuleEndRes.LAST_RULE_RES_WAS_ERROR, ex.Message);
                }
                finally
                {
                    // Notifications and temporary-directory cleanup run after success or failure,
                    // but only if the context was constructed; an exception thrown before that
                    // skips both.
                    if (kyc_context != null)
                    {
                        kyc_context.send_notifications();
                        kyc_context.clear_tmp_dirs();
                    }
                }
            }
            else
            {
                // Returning false here signals the surrounding rule that there was no new input.
                if (flag_may_block_process)
                {// нет новых для обработки - блокировать внешнее правило
                    retRes = false;
                    cntx.set_last_rule_end_res(RCWorkContext.ELastRuleEndRes.LAST_RULE_RES_NO_NEW_OP, "");
                }
                else
                {
                    retRes = true;
                }
            }
            // end_op runs on every path, after any finally block.
            str_proc.end_op();
            return retRes;
        }
    }

    class CbP5_EPVVInDirEnumerator : CbP5DirEnumerator
    {
        public CbP5_EPVVInDirEnumerator(PsDb _db_conn, string[] _in_rule_names) : base(_db_conn, _in_rule_names)
        {
        }

        /// <summary>
        /// Accepts any list of short names and always sets set_readed to true, so no name is
        /// rejected at this stage.
        /// </summary>
        public override bool check_short_file_names(List<string> names, out bool set_readed)
        {
            set_readed = true;
            return true;
        }
    }

}
