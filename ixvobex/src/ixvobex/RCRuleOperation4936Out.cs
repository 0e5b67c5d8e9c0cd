/*
 * Defines a rule operation that adds input files one by one to a RosFin4936OutContext, then asks
 * that context again and again for outgoing archives and places them under a destination path
 * taken from the result mask. Each archive is built for a sender and a recipient crypto contact,
 * using the chosen algorithm and the sender BIK. The constructor declares the five input
 * parameters by index, and post_load_xml pads older settings up to that count. init_controls and
 * save_from_controls_childs bind these parameters to the editor form and check them. try_run reads
 * the 4936 configuration from the local database and drives the context; a finally block then
 * sends the context's notifications and clears its temporary files whatever the outcome.
 */
using System;
using System.Collections.Generic;
using System.IO;
using cb_workflow;

namespace ixvobex
{
    /// <summary>
    /// пакетирование 115-ФЗзнх файлов
    /// </summary>
    class RCRuleOperation4936Out : RCRuleOperationBase
    {
        /// <summary>
        /// Stored into op_name_idx by the constructor, so every instance carries this index,
        /// including those built by create_copy.
        /// </summary>
        public const int OP_NAME_INDEX = 34;

        /// <summary>
        /// Parameter order is fixed: init_controls, save_from_controls_childs and try_run read
        /// input_params by index 0 to 4 (files, sender, recipient, BIK, algorithm), so moving a
        /// descriptor changes what each of them reads.
        /// </summary>
        public RCRuleOperation4936Out()
        {
            //
            op_name_idx = OP_NAME_INDEX;
            //
            op_info = "4936_OUT\r\n" +
                " - упаковка файлов 115ФЗ в zip-архивы и шифрование\r\n" +
                "Входные параметры:\r\n" +
                " параметр 1 - список файлов.\r\n" +
                "    Тип:Файловый, список.\r\n" +
                " параметр 2 - сертификат отправителя.\r\n" +
                "    Тип:Контакт\r\n" +
                " параметр 3 - сертификат получателя.\r\n" +
                "    Тип:Контакт\r\n" +
                "";
            //
            input_params = new RCOpArgDescriptor[5];
            // fill_input_runtime_values fills the runtime values of this descriptor, and try_run
            // uses them as files_to_proc; a null or empty list takes the no-new-work branch.
            input_params[0] = new RCOpArgDescriptor();
            input_params[0].arg_info = "входной список файлов. (маска)";
            input_params[0].arg_name = "Входной список файлов";
            input_params[0].arg_type = RCOpArgType.OP_ARG_TYPE_FILE;
            input_params[0].is_file_type = true;
            input_params[0].is_list = true;
            //
            input_params[1] = new RCOpArgDescriptor();
            // The filled text of this descriptor and of the next one is the code that try_run
            // looks up with get_crypto_contact_by_strcode.
            input_params[1].arg_info = "абонент-отправитель";
            input_params[1].arg_name = "абонент-отправитель";
            input_params[1].arg_type = RCOpArgType.OP_ARG_TYPE_AB_CRYPT;
            input_params[1].is_file_type = false;
            input_params[1].is_list = false;
            //
            input_params[2] = new RCOpArgDescriptor();
            input_params[2].arg_info = "абонент-получатель";
            input_params[2].arg_name = "абонент-получатель";
            input_params[2].arg_type = RCOpArgType.OP_ARG_TYPE_AB_CRYPT;
            input_params[2].is_file_type = false;
            input_params[2].is_list = false;
            //
            input_params[3] = new RCOpArgDescriptor();
            // save_from_controls_childs refuses any value whose length is not exactly 9; try_run
            // passes it unchanged to arch_tran_out as org_bik.
            input_params[3].arg_info = "БИК банка-отправителя (9 символов)";
            input_params[3].arg_name = "БИК банка";
            input_params[3].arg_type = RCOpArgType.OP_ARG_TYPE_STRING;
            input_params[3].is_file_type = false;
            input_params[3].is_list = false;
            //--
            input_params[4] = new RCOpArgDescriptor();
            // post_load_xml builds an identical descriptor for settings saved with four
            // parameters, so any change here must be mirrored there; the editor offers the names
            // from RCCryptoContext.get_avail_crypto_algs as choices.
            input_params[4].arg_info = "алгоритм шифрования";
            input_params[4].arg_name = "алгоритм шифрования";
            input_params[4].arg_type = RCOpArgType.OP_ARG_TYPE_STRING;
            input_params[4].is_file_type = true;
            input_params[4].is_list = true;
            //
            result = new RCOpArgDescriptor();
            // try_run resolves this mask once, with no runtime store, and takes its single value
            // as dest_path; the directory part must already exist or the run fails.
            result.arg_info = "маска пути файлов назначения";
            result.arg_name = "маска пути файлов назначения - задайте маску пути для конечных файлов отправки";
            result.arg_type = RCOpArgType.OP_ARG_TYPE_FILE;
            result.is_list = true;

            //
            flag_in_files_removed = true;
            // Both flags start true, matching the constants returned by the is_RO_ overrides
            // below. flag_in_files_removed is handed to fill_input_runtime_values, and
            // flag_may_block_process decides the result when no input files are found.
            flag_may_block_process = true;
        }

        /// <summary>
        /// дополняет параметры, загруженные из старых настроек, алгоритмом шифрования
        /// </summary>
        public override void post_load_xml()
        {
            // Settings written with fewer descriptors load a shorter input_params, and this
            // rebuilds it at five. Example: a loaded array of 4 gives new_params[0..3] copied from
            // it and a fresh algorithm descriptor in new_params[4].
            int params_count = 5;
            if (input_params.Length >= params_count)
            {
                // An array that already holds five or more descriptors is kept as it is, so a
                // repeated call changes nothing.
                return;
            }
            RCOpArgDescriptor[] new_params = new RCOpArgDescriptor[params_count];
            for (int pi = 0; pi < params_count; pi++)
            {
                // Every slot except the last is copied by reference from the loaded array; only
                // the last slot is built new.
                if (pi < params_count - 1)
                {
                    new_params[pi] = input_params[pi];
                }
                else
                {
                    new_params[params_count - 1] = new RCOpArgDescriptor();
                    new_params[params_count - 1].arg_info = "алгоритм шифрования";
                    new_params[params_count - 1].arg_name = "алгоритм шифрования";
                    new_params[params_count - 1].arg_type = RCOpArgType.OP_ARG_TYPE_STRING;
                    new_params[params_count - 1].is_file_type = true;
                    new_params[params_count - 1].is_list = true;
                }
            }
            // The array is swapped in only at the end, so input_params stays untouched until the
            // new one is complete.
            input_params = new_params;
        }

        /// <summary>
        /// флаг по-умолчанию
        /// </summary>
        /// <returns>значение флага по-умолчанию</returns>
        public override bool is_RO_flag_may_block_process()
        {
            // Constant true, in agreement with the flag the constructor sets.
            return true;
        }
        /// <summary>
        /// флаг по-умолчанию
        /// </summary>
        /// <returns>значение флага по-умолчанию</returns>
        public override bool is_RO_flag_in_files_removed()
        {
            // Constant true, the same value the constructor gives flag_in_files_removed.
            return true;
        }

        /// <summary>
        /// создать копию 
        /// </summary>
        /// <returns>копия</returns>
        public override RCRuleOperationBase create_copy()
        {
            // The constructor rebuilds the default descriptors, and copy_base_class_params_from
            // then copies the base-class settings over them; this class keeps no extra fields of
            // its own to copy.
            RCRuleOperation4936Out new_op = new RCRuleOperation4936Out();
            new_op.copy_base_class_params_from(this);
            return new_op;
        }

        /// <summary>
        /// заполняет контролы
        /// </summary>
        /// <param name="op_form">форма-родитель</param>
        public override void init_controls(CFormRuleOpEdit op_form)
        {
            // The numbers 1 to 5 passed to fill_input_agr_ctrl are the form positions for
            // input_params[0] to [4]. The sender and recipient rows differ from the others only in
            // two flags passed as true.
            op_form.Text = get_sdt_form_capture(op_form.op_n_pos);
            op_form.init_base_geometry(0);
            //---<дополнительные параметры>-----
            op_form.fill_extra_params_panel();
            //----------------------------
            //входящие данные
            op_form.fill_input_agr_ctrl(input_params[0], 1, false, false, false, null, null);
            //----------
            op_form.fill_input_agr_ctrl(input_params[1], 2, false, true, true, null, null);
            op_form.fill_input_agr_ctrl(input_params[2], 3, false, true, true, null, null);
            //БИК
            op_form.fill_input_agr_ctrl(input_params[3], 4, false, false, false, null, null);
            //алгоритмы
            List<string> algs = RCCryptoContext.get_avail_crypto_algs();
            // The algorithm row gets the list of available algorithm names as its choices.
            op_form.fill_input_agr_ctrl(input_params[4], 5, false, false, false, algs, null);
            //результат
            op_form.fill_result_panel(result);
        }

        /// <summary>
        /// метод проверки введенных данных
        /// </summary>
        /// <param name="op_form">форма-родитель</param>
        /// <param name="func1">код применяемой функции</param>
        /// <param name="func2">код применяемой функции (c)</param>
        /// <param name="func3">код применяемой функции (i)</param>
        /// <param name="db_conn">соединение с бд</param>
        /// <param name="p_rule">правило</param>
        /// <returns>true - проверки успешны</returns>
        public override bool save_from_controls_childs(CFormRuleOpEdit op_form, byte func1, byte func2, byte func3,
            PsDb db_conn, RCRule p_rule)
        {
            // Only the length of the filled BIK text is checked, not its characters. A value of 8
            // or 10 characters shows the message and returns false, while any 9 characters pass.
            if (input_params[3].get_filled_text().Length != 9)
            {
                base_utils.ShowErrorMessage("БИК отправителя - должен быть из 9 цифр!");
                return false;
            }
            
            return true;
        }

        /// <summary>
        /// выполнить операцию
        /// </summary>
        /// <param name="context">контекст выполнения</param>
        /// <param name="is_background_mode">режим выполнения</param>
        /// <returns>результат выполнения</returns>
        public override bool try_run(RCWorkContext context, RCStrProcessor s_proc, RCFileRecoverer f_recvr, bool is_background_mode)
        {
            // Stays false unless the main path completes or the no-files branch allows success.
            bool run_res = false;
            // Clears the processor state before this operation fills its input values; end_op
            // closes it at the end of both branches.
            s_proc.reset_for_new_op();
            //----------
            PsDb db_conn = context.get_db_con();
            //
            RC4936Config r_conf = new RCLocalDbConfig(db_conn).get_current_4936_config();
            // The enumerator built from the current config is handed to fill_input_runtime_values
            // as the source for resolving input values.
            RosFin4936OutEnumerator src_enum = new RosFin4936OutEnumerator(r_conf);
            //---
            s_proc.fill_input_runtime_values(input_params, get_op_name(), 
                flag_in_files_removed, flag_may_block_process, f_recvr, null, src_enum, null);
            //---получим входные файлы
            string[] files_to_proc = null;
            // The resolved file list may be null or empty, which sends the run to the else branch
            // below.
            input_params[0].get_rt_values(out files_to_proc);
            //---<сертификаты:>
            RCfData r_fdata = context.get_f_data();
            RCCryptoContact from_contact = null;
            RCCryptoContact to_contact = null;
            // Either lookup can give null. Settings are cached only when both contacts are found,
            // and a missing one makes the run fail inside the try below.
            from_contact = r_fdata.get_crypto_contact_by_strcode(input_params[1].get_filled_text());
            to_contact = r_fdata.get_crypto_contact_by_strcode(input_params[2].get_filled_text());
            if (from_contact != null && to_contact != null)
            {
                from_contact.cache_s_conf(r_fdata);
                to_contact.cache_s_conf(r_fdata);
            }
            // The BIK and algorithm texts are used as entered; nothing checks them again at run
            // time.
            string org_bik = input_params[3].get_filled_text();
            string cry_alg = input_params[4].get_filled_text();
            //
            RosFin4936OutContext op_context = null;
            if (files_to_proc != null && files_to_proc.Length > 0)
            {
                try
                {
                    List<RCNotify> notify_cb = null;
                    // Active notifiers of the 4936 type are collected before the context exists
                    // and attached to it right after it is created.
                    r_fdata.get_active_notificators(out notify_cb, RCNotifyType.NOTIFY_TYPE_4936);
                    //
                    context.inc_succ_op_count();
                    // The success counter is raised and virtual events are flushed before the
                    // contact check, so both happen even when that check then fails.
                    context.flush_virtual_events();
                    // This throws before op_context is created, so the catch below skips
                    // send_general_input_error_not and the finally block has nothing to clean.
                    if (from_contact == null || to_contact == null)
                    {
                        throw new SystemException("Не удаётся идентифицировать отправителя получателя в имеющихся СКЗИ.");
                    }
                    //заполним конечные папки назначения для файлов правила
                    s_proc.fill_res_value(result, RCStrProcessor.EnStrProcType.STR_PROC_TYPE_N_ON_X, 0, null, false);
                    //
                    string dest_path = "";
                    // The result mask was resolved at index 0 with no runtime store, so dest_path
                    // does not depend on any single input file name.
                    result.get_rt_single_value(out dest_path);
                    string dest_dir = file_utils.get_directory_name(dest_path);
                    // An empty dest_path, or a directory that does not exist, stops the run here
                    // before any file is added to an archive.
                    if (!Directory.Exists(dest_dir) || dest_path == "")
                    {
                        throw new SystemException("Путь для выгрузки файлов - не найден (проверте правильность указания папок выгрузки):" 
                            + dest_dir);
                    }
                    //
                    op_context = new RosFin4936OutContext(db_conn,
                        TrGlobal.ProgDataAppDir,
                        context,
                        dest_path, r_conf);
                    // The notifications collected above are sent by send_all_notifyes in the
                    // finally block.
                    op_context.set_notify_list(notify_cb);
                    
                    //заполним архив
                    for (int fi = 0; fi < files_to_proc.Length; fi++)
                    {
                        string err_mess = "";

                        // When the context refuses a file, the file is logged as a file error with
                        // the message from add_es_doc. run_res is set true and the loop goes on
                        // with the next file, so one bad file does not stop the batch.
                        if (!op_context.add_es_doc(files_to_proc[fi], out err_mess))
                        {

                            new REventRuleFileError(f_recvr, context, err_mess, files_to_proc[fi]).log();
                            run_res = true;
                        }
                    }
                    //проверяем, нужно ли выгружать архив
                    List<CbDocEvtParams> ev_params = null;
                    List<String> rm_f_list = new List<String>();
                    string output_full_file_name = "";
                    // Each call hands out one archive, and the call returns false when nothing is
                    // left. Each round fills the event parameters, the files to drop from the
                    // inputs and the output name.
                    while (op_context.arch_tran_out(from_contact, to_contact,
                        org_bik,  
                        out ev_params, out rm_f_list,
                        out output_full_file_name, cry_alg))
                    {
                        // An empty output name means no file was written this round; the listed
                        // inputs are still excluded below.
                        if (output_full_file_name != "")
                        {
                            new REventFnsFileOut(context, this, ev_params, dest_path).log();
                            s_proc.add_result_stat(output_full_file_name);
                        }
                        foreach (string item in rm_f_list)
                        {
                            // Files the context has consumed are taken out of the recoverer's
                            // input set.
                            f_recvr.exclude_from_inputs(item);
                        }
                    }
                    run_res = true;
                }
                catch (SystemException excep)
                {
                    // op_context is still null when the failure came before it was built, for
                    // example a missing contact or destination folder.
                    if (op_context != null)
                    {
                        op_context.send_general_input_error_not(excep);
                    }
                    // The exception wrapper is created but neither thrown nor stored.
                    new RexBaseException(excep);
                    run_res = false;
                    // The message is recorded both as the reason text for the input files and as
                    // the rule's last end result, marked as an error.
                    f_recvr.set_input_rule_files_reason_text(excep.Message);
                    context.set_last_rule_end_res(RCWorkContext.ELastRuleEndRes.LAST_RULE_RES_WAS_ERROR, excep.Message);
                }
                finally
                {
                    // Runs on success and on failure alike, so once the context exists its
                    // notifications go out and its temporary files are removed.
                    if (op_context != null)
                    {
                        //отправим уведомления и удалим временные файлы
                        op_context.send_all_notifyes();
                        op_context.clear_tmp_files();
                    }
                }
            }
            else
            {
                // With no input files and flag_may_block_process set (true from the constructor),
                // the run returns false and the rule is marked as having no new operation.
                // Otherwise it counts as success.
                if (flag_may_block_process)
                {
                    run_res = false;
                    context.set_last_rule_end_res(RCWorkContext.ELastRuleEndRes.LAST_RULE_RES_NO_NEW_OP, "");
                }
                else
                {
                    run_res = true;
                }
            }
            // Closes the processor state opened by reset_for_new_op on every path that reaches
            // this line.
            s_proc.end_op();
            return run_res;
        }

    }
}
