/*
 * Packs outgoing request files for the ED-1-14/68 route into transport envelopes. try_run checks
 * the licence key, fills the input list, and hands each file, the system mnemonic and the output
 * directory to a Cb211pContext. Processed files are optionally copied to a backup path built from
 * the secondary result mask and then deleted. Notifications for processed and failed files are
 * sent in finally. check_after_select applies the same licence test when the operation is
 * selected.
 */
using cb_workflow;
using System;
using System.Collections.Generic;
using System.IO;
using lkcb_workflow;

namespace ixvobex
{
    internal class RCRuleOperation211pOut : RCRuleOperationBase
    {
        public const int OP_NAME_INDEX = 47;
        //
        protected static DateTime last_lic_warn_time = DateTime.MinValue;
        //
        public RCRuleOperation211pOut()
        {
            op_name_idx = OP_NAME_INDEX;
            op_info = "FNS_ED_1_1468_OUT\r\n - упаковка файла запроса пр.ФНС ЕД1-1468a в транспортный конверт для адаптера Минкомсвязи\r\nВходные параметры:\r\n параметр 1 - список файлов.\r\n    Тип:Файловый, список.\r\n";
            //
            input_params = new RCOpArgDescriptor[2];
            //
            input_params[0] = new RCOpArgDescriptor();
            input_params[0].arg_info = "входной список файлов. (маска)";
            input_params[0].arg_name = "Входной список файлов";
            input_params[0].arg_type = RCOpArgType.OP_ARG_TYPE_FILE;
            input_params[0].is_file_type = true;
            input_params[0].is_list = true;
            //
            input_params[1] = new RCOpArgDescriptor();
            // Must not be empty at run time, or try_run aborts before processing any file.
            input_params[1].arg_info = "мнемоника инф.системы";
            input_params[1].arg_name = "мнемоника инф.системы";
            input_params[1].arg_type = RCOpArgType.OP_ARG_TYPE_STRING;
            input_params[1].is_file_type = false;
            input_params[1].is_list = false;
            //
            result = new RCOpArgDescriptor();
            result.arg_info = "маска пути файлов назначения";
            result.arg_name = "маска пути файлов назначения - задайте маску пути для конечных файлов отправки";
            result.arg_type = RCOpArgType.OP_ARG_TYPE_FILE;
            result.is_list = true;
            //
            result_secondary = new RCOpArgDescriptor();
            // Optional: when its filled text is empty, no backup copy is made.
            result_secondary.arg_info = "бэкап исходных файлов, маска пути файлов";
            result_secondary.arg_name = "бэкап исходных файлов, маска пути для сохранения файлов перед упаковкой в файлы-конвертов";
            result_secondary.arg_type = RCOpArgType.OP_ARG_TYPE_FILE;
            result_secondary.is_list = true;
            //
            flag_in_files_removed = true;
            flag_may_block_process = true;
        }
        //
        public override bool is_RO_flag_may_block_process()
        {
            return true;
        }
        //
        public override bool is_RO_flag_in_files_removed()
        {
            return false;
        }
        //
        public override RCRuleOperationBase create_copy()
        {
            RCRuleOperation211pOut new_copy = new RCRuleOperation211pOut();
            new_copy.copy_base_class_params_from(this);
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
            op_form.fill_result_panel(result);
            op_form.fill_result_secondary_panel(result_secondary);
        }
        //
        public override bool check_after_select(out string err_msg, PsDb db)
        {
            // Uses the same test as try_run. The key must decode with bit 32 of the second flag
            // byte set, match the LicensedTo checksum and not be expired. With no database or an
            // empty key, the operation is refused.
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
                    byte out_flags = 0, out_flags2 = 0, out_flags3 = 0;
                    if (CRAuthModel.decode_key2(auth_config.EncodedKey, out out_cr32_val, out out_exp_date, out out_flags, out out_flags2, out out_flags3))
                    {
                        if ((out_flags2 & 32) > 0)
                        {
                            is_not_supported = false;
                        }
                    }
                    byte[] my_cr32_val = null;
                    CRAuthModel.my_crc32(auth_config.LicensedTo, out my_cr32_val);
                    if(!CRAuthModel.compare_crc(my_cr32_val, out_cr32_val) || DateTime.Now >= out_exp_date)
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
            bool retVal = false;
            s_proc.reset_for_new_op();
            //
            PsDb db = context.get_db_con();
            // The licence state is recomputed on every run with the same test as
            // check_after_select.
            bool is_unlicensed = true;
            if (db != null)
            {
                RCAuthConfig auth_config = new RCLocalDbConfig(db).get_current_auth_config();
                if (auth_config.EncodedKey != "")
                {
                    byte[] out_cr32_val = null;
                    DateTime out_exp_date;
                    byte out_flags = 0, out_flags2 = 0, out_flags3 = 0;
                    if (CRAuthModel.decode_key2(auth_config.EncodedKey, out out_cr32_val, out out_exp_date, out out_flags, out out_flags2, out out_flags3))
                    {
                        if ((out_flags2 & 32) > 0)
                        {
                            is_unlicensed = false;
                        }
                    }
                    byte[] my_cr32_val = null;
                    CRAuthModel.my_crc32(auth_config.LicensedTo, out my_cr32_val);
                    if (!CRAuthModel.compare_crc(my_cr32_val, out_cr32_val) || DateTime.Now >= out_exp_date)
                    {
                        is_unlicensed = true;
                    }
                }
            }
            // The licence error is logged at most once an hour across all instances through the
            // static last_lic_warn_time. For example, a warning at time T suppresses later runs
            // until T plus one hour; the first run after that logs again and resets the time.
            bool show_lic_mess = true;
            if (is_unlicensed)
            {
                if (last_lic_warn_time != DateTime.MinValue)
                {
                    if (last_lic_warn_time.AddHours(1) > DateTime.Now)
                    {
                        show_lic_mess = false;
                    } 
                    else
                    {
                        show_lic_mess = true;
                        last_lic_warn_time = DateTime.Now;
                    } 
                } else
                {
                    show_lic_mess = true;
                    last_lic_warn_time = DateTime.Now;
                }

            }
            //
            List<REventRuleFileError> sn_errs = new List<REventRuleFileError>(); ;
            s_proc.fill_input_runtime_values(input_params, get_op_name(), flag_in_files_removed, flag_may_block_process, f_recvr, null, null, null);
            string[] f_mas = null;
            input_params[0].get_rt_values(out f_mas);
            // Without a licence the input list is emptied after being filled and the inputs are
            // excluded from the rule, so no files are touched and the run reports that there was
            // no new operation.
            if (is_unlicensed)
            {
                f_mas = new string[] { };
                f_recvr.exclude_all_inputs();
                if (show_lic_mess)
                {
                    new REventContext(context, ELogLevel.UA_LOG_ERROR, "ФНС ЕД-1-14/68@ (СМЭВ) - нет соответствующего ключа лицензии!", "ФНС ЕД-1-14/68@ (СМЭВ) - нет соответствующего ключа лицензии!").log();
                }
            }
            //
            RCfData work_data = context.get_f_data();
            //
            Cb211pContext fns_context = null;
            //
            if (f_mas != null && f_mas.Length > 0)
            {
                try
                {
                    string app_bank = input_params[1].get_filled_text();
                    if (app_bank == "") throw new SystemException("Мнемоника системы не должна быть пустой!");
                    //
                    s_proc.fill_res_value(result, RCStrProcessor.EnStrProcType.STR_PROC_TYPE_N_ON_X, 0, null, false);
                    string[] outPutFiles = null;
                    result.get_rt_values(out outPutFiles);
                    // The result mask must resolve to exactly one path, and only its directory is
                    // used as the output for every file.
                    if (outPutFiles.Length != 1) throw new System.SystemException("Внутрення ошибка выполнения правила");
                    string out_res_dir_path = file_utils.get_directory_name(outPutFiles[0]);
                    //
                    List<RCNotify> not_list = null;
                    work_data.get_active_notificators(out not_list, RCNotifyType.NOTIFY_TYPE_FNS_211);
                    //
                    context.inc_succ_op_count();
                    context.flush_virtual_events();
                    //
                    fns_context = new Cb211pContext(context.get_db_con(), TrGlobal.ProgDataAppDir, context);
                    fns_context.set_notify_list(not_list);
                    //
                    for (int i = 0; i < f_mas.Length; i++)
                    {
                        string err_mess = "";
                        string info_mess = "";
                        bool is_emu = false;
                        // is_emu and info_mess only choose the log message; failures are handled
                        // by the branch below.
                        bool this_is_ok = fns_context.process_es_out(f_mas[i], app_bank, out_res_dir_path, out is_emu, out info_mess, out err_mess);
                        //
                        if (this_is_ok == false)
                        {
                            // пишем уведомление для файла на который это уведомление (правило будет блокировано на время обработки файла)
                            REventRuleFileError rfe = new REventRuleFileError(f_recvr, context, err_mess, f_mas[i]);
                            // Each failure is kept in sn_errs for the finally block. With file
                            // backup enabled the loop moves on; without it the rule stops at the
                            // first failing file with an error result. For example, with three
                            // files where the second fails, the third is left untouched.
                            rfe.log();
                            sn_errs.Add(rfe);
                            //
                            //
                            if (context.get_rule_use_file_backup())
                            {
                                retVal = true;
                                continue;
                            }
                            else
                            { // не опция - пишем свою ошибку - выходим
                                retVal = false;
                                context.set_last_rule_end_res(RCWorkContext.ELastRuleEndRes.LAST_RULE_RES_WAS_ERROR, err_mess);
                                break;
                            }
                        }

                        //
                        string backup_res_msg = "";
                        // The backup mask is resolved per file with a temporary runtime store
                        // holding the input file name. The file is copied into that directory,
                        // overwriting any existing copy, before the input is deleted.
                        if (result_secondary.get_filled_text() != "")
                        {
                            // создаём во временном списке путь файла бэкапа 
                            // в котором есть маска, которая  задана пользователем
                            RCRuntimeStore rt_store_tmp_operation = new RCRuntimeStore(Path.GetFileName(f_mas[i]), "", "", DateTime.MinValue, "");
                            //
                            s_proc.fill_res_value(result_secondary, RCStrProcessor.EnStrProcType.STR_PROC_TYPE_N_ON_X, 0, rt_store_tmp_operation, false);
                            //
                            result_secondary.get_rt_values(out outPutFiles);
                            if (outPutFiles.Length != 1) throw new System.SystemException("Внутренняя ошибка выполнения правила");
                            backup_res_msg = file_utils.get_directory_name(outPutFiles[0]);
                            string in_file_name = Path.GetFileName(f_mas[i]);
                            File.Copy(f_mas[i], Path.Combine(backup_res_msg, in_file_name), true);
                        }
                        //
                        if (info_mess != "")
                        {
                            if (is_emu)
                            {
                                new REventContext(context, "Обработан новый эмуляционный запрос на отправку по ФНС ЕД-1-14/68@ (СМЭВ) СМЭВ...", info_mess).log(); // в лог
                            } else
                            {
                                new REventContext(context, "Обработан новый запрос на отправку по ФНС ЕД-1-14/68@ (СМЭВ) СМЭВ...", info_mess).log(); // в лог
                            }
                        }
                        // Deletion goes through the recoverer when file backup is on; otherwise
                        // the file is removed directly.
                        if (flag_in_files_removed)
                        {
                            if (context.get_rule_use_file_backup())
                            {
                                f_recvr.make_safe_delete(f_mas[i]);
                            }
                            else
                            {
                                File.Delete(f_mas[i]);
                            }
                            new REventFileDel(f_mas[i], context).log();
                        }
                        //
                        retVal = true;
                    }
                }
                catch (SystemException exLoc)
                {
                    // ошибка в выполнении правила - сообщаем об ошибке
                    new RexBaseException(exLoc);
                    // An exception, such as a failed copy or a bad result mask, stops the loop,
                    // and files already handled stay deleted.
                    retVal = false;
                    f_recvr.set_input_rule_files_reason_text(exLoc.Message);
                    context.set_last_rule_end_res(RCWorkContext.ELastRuleEndRes.LAST_RULE_RES_WAS_ERROR, exLoc.Message);
                    //
                }
                finally
                {
                    // Notifications are sent only if the context was created, that is, once the
                    // run got past the mnemonic and result path checks.
                    if (fns_context != null)
                    {
                        if (sn_errs.Count > 0)
                        {
                            fns_context.send_notifyes_on_out_proc_errors(sn_errs);
                        }
                        fns_context.send_notifyes_on_out_processed();
                    }
                }
            }
            else
            {
                // нет обработанных файлов
                //
                if (flag_may_block_process)
                {
                    // если больше нечего обрабатывать
                    retVal = false;
                    // With no files, including the unlicensed case, the run reports no new
                    // operation, because the constructor sets flag_may_block_process.
                    context.set_last_rule_end_res(RCWorkContext.ELastRuleEndRes.LAST_RULE_RES_NO_NEW_OP, "");
                }
                else
                {
                    retVal = true;
                }
            }
            //
            s_proc.end_op();
            //
            return retVal;
        }
    }
}
