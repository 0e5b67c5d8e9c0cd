/*
 * Removes the Werba signature from each file of an input list, in place, through
 * WerbaContext.delsign_file. The operation has no result argument. check_after_select always
 * refuses it with a message that points to FDELSIGN_SGN. try_run logs one event per file and
 * records the input path as the result.
 */
using System;
using System.IO;
using System.Windows.Forms;


namespace ixvobex
{
    class RCRuleOperationFDelSign : RCRuleOperationBase
    {
        public RCRuleOperationFDelSign() : base()
        {
            op_name_idx = 6;
            op_info = "FDelSign (Верба)\r\n - удаление подписи у одного или нескольких файлов\r\n" +
                      "Входные параметры:\r\n" +
                      " параметр 1 - список файлов.\r\n" +
                      "    Тип:Файловый, список.\r\n";

            // The only argument is the file mask list; since there is no result descriptor, files
            // are processed where they lie.
            input_params = new RCOpArgDescriptor[1];
            input_params[0] = new RCOpArgDescriptor();
            input_params[0].arg_info = "входной список файлов. (маска)";
            input_params[0].arg_name = "Входной список файлов";
            input_params[0].arg_type = RCOpArgType.OP_ARG_TYPE_FILE;
            input_params[0].is_file_type = true;
            input_params[0].is_list = true;
            // Inputs are kept by default, and is_RO_flag_in_files_removed returns true for this
            // operation.
            flag_in_files_removed = false;
            flag_may_block_process = true;
        }
        public override bool is_RO_flag_may_block_process()
        {
            return false;
        }

        public override bool is_RO_flag_in_files_removed()
        {
            return true;
        }

        public override RCRuleOperationBase create_copy()
        {
            RCRuleOperationFDelSign new_op = new RCRuleOperationFDelSign();
            new_op.copy_base_class_params_from(this);
            return new_op;
        }

        /// <summary>
        /// Always returns false with the obsolescence message, whatever the database holds.
        /// </summary>
        public override bool check_after_select(out string err_msg, PsDb db)
        {
            err_msg = "На данный момент процедура устарела. Рекомендуется использовать FDELSIGN_SGN.";
            return false;
        }

        public override void init_controls(CFormRuleOpEdit op_form)
        {
            op_form.Text = get_sdt_form_capture(op_form.op_n_pos);
            op_form.init_base_geometry();

            op_form.fill_extra_params_panel();
            op_form.fill_input_agr_ctrl(input_params[0], 1, false, false);
        }

        /// <summary>
        /// Same control flow as the other file operations, but there is no destination mapping, and
        /// nothing is counted or flushed before the loop.
        /// </summary>
        public override bool try_run(RCWorkContext context, RCStrProcessor s_proc, RCFileRecoverer f_recvr, bool is_background_mode)
        {
            bool res = false;
            s_proc.reset_for_new_op();
            s_proc.fill_input_runtime_values(input_params, get_op_name(), flag_in_files_removed, flag_may_block_process,
                                   f_recvr, null, null);

            string[] inp_vals = null;
            input_params[0].get_rt_values(out inp_vals);
            if (inp_vals != null && inp_vals.Length > 0)
            {
                try
                {

                    res = true;

                    for (int i = 0; i < inp_vals.Length; i++)
                    {
                        RCfData f_data = context.get_f_data();
                        string msg = "";

                        WerbaContext w_context = new WerbaContext();
                        // Works on the input path directly; on failure, msg carries the reason
                        // that is logged below.
                        res = w_context.delsign_file(inp_vals[i], out msg);

                        if (!res)
                        {
                            new REventRuleFileError(f_recvr, context, msg, inp_vals[i]).log();
                            // With backup on, the failure is logged and the next file is tried
                            // with res reset to true; otherwise the rule is marked failed and the
                            // loop stops.
                            if (context.get_rule_use_file_backup())
                            {
                                res = true;
                                continue;
                            }
                            context.set_last_rule_end_res(RCWorkContext.ELastRuleEndRes.LAST_RULE_RES_WAS_ERROR, msg);
                            break;
                        }
                        else
                        {
                            REventOp n_ev = new REventOp(context, this, REventOp.EOpEvenType.Op1on1);
                            n_ev.set_step_num(i);
                            n_ev.log();
                            if (flag_in_files_removed)
                            {
                                if (context.get_rule_use_file_backup())
                                {
                                    f_recvr.make_safe_delete(inp_vals[i]);
                                }
                                else
                                {
                                    System.IO.File.Delete(inp_vals[i]);
                                }
                            }
                            // The result statistic records the input path, because the signature
                            // is removed inside that same file.
                            s_proc.add_result_stat(inp_vals[i]);
                        }
                    }
                }
                catch (System.SystemException exc)
                {
                    new RexBaseException(exc);
                    res = false;
                    f_recvr.set_input_rule_files_reason_text(exc.Message);
                    context.set_last_rule_end_res(RCWorkContext.ELastRuleEndRes.LAST_RULE_RES_WAS_ERROR, exc.Message);
                }
            }
            else
            {
                // An empty input list blocks the rule only when flag_may_block_process is set;
                // otherwise the operation passes.
                if (flag_may_block_process)
                {
                    res = false;
                    context.set_last_rule_end_res(RCWorkContext.ELastRuleEndRes.LAST_RULE_RES_NO_NEW_OP, "");
                }
                else
                {
                    res = true;
                }
            }

            s_proc.end_op();
            return res;
        }
    }
}
