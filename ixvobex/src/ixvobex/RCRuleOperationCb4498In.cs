/*
 * Defines a rule operation that takes incoming transport archives, unpacks and checks them through
 * Cb4498InContext, and routes the extracted notice files. The inputs are a file mask, the sender's
 * crypto contact code and a reception mode; the mode selects an RFoivInDirEnumerator, test or not,
 * or none. For each input file, ES notices always go to the result mask, archive receipts only
 * when save_uv_arch_res is set, both go to the backup mask when one is filled, a summary is logged
 * and the input removed. save_uv_arch_res survives copying and the XML round trip.
 */
using cb_workflow;
using epvv_workflow;
using lkcb_workflow;
using System.Collections.Generic;

namespace ixvobex
{
    internal class RCRuleOperationCb4498In : RCRuleOperationBase
    {
        /// <summary>
        /// Value the constructor writes into op_name_idx.
        /// </summary>
        public const int OP_NAME_INDEX = 51;

        /// <summary>
        /// Gates only the copy of archive receipts into the result folder; backup copies ignore it.
        /// </summary>
        private bool save_uv_arch_res = true;

        public RCRuleOperationCb4498In()
        {
            op_name_idx = OP_NAME_INDEX;
            op_info = "4498_IN\r\n - распаковка транспортного конверта 4498\r\nВходные параметры:\r\n параметр 1 - список файлов.\r\n    Тип:Файловый, список.\r\nРезультат:\r\n    Тип:Файловый, список.\r\n  путь назначения. задаётся\r\n  через <RES_NAME>,<RES_EXT>";
            input_params = new RCOpArgDescriptor[3]
            {
                 new RCOpArgDescriptor(),
                 new RCOpArgDescriptor(),
                 new RCOpArgDescriptor()
            };
            input_params[0].arg_info = "входной список файлов. (маска)";
            input_params[0].arg_name = "Входной список файлов";
            input_params[0].arg_type = RCOpArgType.OP_ARG_TYPE_FILE;
            input_params[0].is_file_type = true;
            input_params[0].is_list = true;
            input_params[1].arg_info = "Сертификат-отправителя";
            input_params[1].arg_name = "Сертификат-отправителя";
            input_params[1].arg_type = RCOpArgType.OP_ARG_TYPE_AB_CRYPT;
            input_params[1].is_file_type = false;
            input_params[1].is_list = false;
            input_params[2].arg_info = "Режим приема";
            input_params[2].arg_name = "Режим приема";
            input_params[2].arg_type = RCOpArgType.OP_ARG_TYPE_STRING;
            input_params[2].is_file_type = false;
            input_params[2].is_list = false;
            // The default mode is flow 0, for which try_run builds no enumerator of its own and
            // saving skips the rule check.
            input_params[2].fill_param_value(EDocRFoivWorkFlowType.str_flow_name(0u));
            result = new RCOpArgDescriptor();
            result.arg_info = "маска файла пути назначения ";
            result.arg_name = "маска файла пути назначения";
            result.arg_type = RCOpArgType.OP_ARG_TYPE_FILE;
            result.is_list = true;
            result_secondary = new RCOpArgDescriptor();
            result_secondary.arg_info = "бэкап полученных файлов, маска пути файлов";
            result_secondary.arg_name = "бэкап полученных файлов, маска пути для сохранения полученных входных файлов";
            result_secondary.arg_type = RCOpArgType.OP_ARG_TYPE_FILE;
            result_secondary.is_list = true;
            flag_in_files_removed = true;
            flag_may_block_process = true;
        }

        /// <summary>
        /// Returns true whatever flag_may_block_process holds.
        /// </summary>
        public override bool is_RO_flag_may_block_process()
        {
            return true;
        }

        public override bool is_RO_flag_in_files_removed()
        {
            return false;
        }

        public override RCRuleOperationBase create_copy()
        {
            RCRuleOperationCb4498In op_copy = new RCRuleOperationCb4498In();
            op_copy.copy_base_class_params_from(this);
            // The option lives outside the base parameters, so it is copied here explicitly.
            op_copy.save_uv_arch_res = save_uv_arch_res;
            return op_copy;
        }

        public override void load_xml_process_child_elem(string elem_name, string elem_val)
        {
            // Only a non-blank "save_uv_arch_res" element changes the field; bool.Parse accepts
            // "True" or "false" in any letter case and throws FormatException for other text.
            if (elem_name == "save_uv_arch_res" && elem_val.Trim() != "")
            {
                save_uv_arch_res = bool.Parse(elem_val.Trim());
            }
        }

        public override string get_xml_child_elems()
        {
            // Produces for example "<save_uv_arch_res>True</save_uv_arch_res>" plus CRLF;
            // bool.ToString gives "True" or "False", which load_xml_process_child_elem parses
            // back.
            return "<save_uv_arch_res>" + save_uv_arch_res + "</save_uv_arch_res>\r\n";
        }

        public override void init_controls(CFormRuleOpEdit op_form)
        {
            op_form.Text = get_sdt_form_capture(op_form.op_n_pos);
            op_form.init_base_geometry(0);
            op_form.fill_extra_params_panel();
            op_form.fill_input_agr_ctrl(input_params[0], 1, false, false, false, null, null);
            op_form.fill_input_agr_ctrl(input_params[1], 2, false, false, false, null, null);
            // The mode field is offered the flow list; the checkbox at position 4 is read back by
            // save_from_controls_childs through the same index.
            op_form.fill_input_agr_ctrl(input_params[2], 3, false, false, false, EDocRFoivWorkFlowType.get_st_flow_list(), null);
            op_form.fill_input_cb(4, "Выгружать в папку результата квитанции о приеме отправленных архивов", save_uv_arch_res);
            op_form.fill_result_panel(result);
            op_form.fill_result_secondary_panel(result_secondary);
        }

        public override bool save_from_controls_childs(CFormRuleOpEdit op_form, byte func1, byte func2, byte func3, PsDb db_conn, RCRule p_rule)
        {
            // Compares the filled mode text with flow names: flow 0 skips the check, flow 2 sets
            // is_modared_fl_param true, any other flow passes false.
            if (input_params[2].get_filled_text() != EDocRFoivWorkFlowType.str_flow_name(0u))
            {
                bool is_modared_fl_param = false;
                if (input_params[2].get_filled_text() == EDocRFoivWorkFlowType.str_flow_name(2u))
                {
                    is_modared_fl_param = true;
                }

                string err_msg = "";
                if (!RCRFoivFactory.check_and_update_in_rules_for_rfoiv(db_conn, new EnRFoivCharterType("xz"), is_modared_fl_param, out err_msg))
                {
                    base_utils.ShowErrorMessage(err_msg, "");
                    return false;
                }
            }

            op_form.get_input_cb(4, ref save_uv_arch_res);
            return true;
        }

        public override bool try_run(RCWorkContext context, RCStrProcessor s_proc, RCFileRecoverer f_recvr, bool is_background_mode)
        {
            bool run_result = false;
            s_proc.reset_for_new_op();
            PsDb db_con = context.get_db_con();
            RCFileEnumerator file_enum = null;
            // The mode text becomes a flow number: 0 leaves file_enum null, 2 builds the
            // enumerator with is_test true, any other value with is_test false; both use the
            // charter type "xz".
            uint v_f_workflow = EDocRFoivWorkFlowType.str_to_uint(input_params[2].get_filled_text());
            if (v_f_workflow != 0)
            {
                if (v_f_workflow == 2)
                {
                    file_enum = new RFoivInDirEnumerator(db_con, new EnRFoivCharterType("xz"), is_test: true);
                }
                else
                {
                    file_enum = new RFoivInDirEnumerator(db_con, new EnRFoivCharterType("xz"), is_test: false);
                }
            }

            s_proc.fill_input_runtime_values(input_params, get_op_name(), flag_in_files_removed, flag_may_block_process, f_recvr, null, file_enum);
            string[] r = null;
            // r holds the resolved input paths; null or empty sends control to the no-input branch
            // below.
            input_params[0].get_rt_values(out r);
            RCfData r_cfdata = context.get_f_data();
            RCSignaContact v_scontact_from = null;
            v_scontact_from = r_cfdata.get_scontact_by_strcode(input_params[1].get_filled_text());
            // cache_s_conf is called only for a found contact; process_in_arch later needs
            // get_s_conf_ptr on that contact to be non-null or it throws.
            if (v_scontact_from != null)
            {
                v_scontact_from.cache_s_conf(r_cfdata);
            }

            Cb4498InContext SignaContext = null;
            if (r != null && r.Length != 0)
            {
                try
                {
                    // Counted as done and events flushed before any file is handled, so a run that
                    // then fails on a missing sender still counts.
                    context.inc_succ_op_count();
                    context.flush_virtual_events();
                    if (v_scontact_from == null)
                    {
                        throw new System.SystemException("Не удаётся идентифицировать отправителя получателя в имеющихся СКЗИ.");
                    }

                    // One context serves all files of this run; each process_in_arch call unpacks
                    // into a new numbered subfolder of its scratch area.
                    SignaContext = new Cb4498InContext(TrGlobal.ProgDataAppDir, db_con, context);
                    for (int j = 0; j < r.Length; j++)
                    {
                        string errMsg = "";
                        List<string> v_tmp_es_list = new List<string>();
                        List<string> v_tmp_arch_list = new List<string>();
                        // A failed archive is logged against its file; with file backup on,
                        // run_result becomes true and the next file is tried without deleting this
                        // one, otherwise the rule ends as an error and later files stay
                        // unprocessed.
                        if (!SignaContext.process_in_arch(r[j], out errMsg, v_scontact_from, out v_tmp_es_list, out v_tmp_arch_list))
                        {
                            new REventRuleFileError(f_recvr, context, errMsg, r[j]).log();
                            if (context.get_rule_use_file_backup())
                            {
                                run_result = true;
                                continue;
                            }

                            run_result = false;
                            context.set_last_rule_end_res(RCWorkContext.ELastRuleEndRes.LAST_RULE_RES_WAS_ERROR, errMsg);
                            break;
                        }

                        List<string> v_out_pathes_list = new List<string>();
                        List<string> v_bkup_outpathes_list = new List<string>();
                        for (int i = 0; i < v_tmp_es_list.Count; i++)
                        {
                            // The store carries the extracted file name and the current time, so
                            // the result mask expands per file; it must resolve to exactly one
                            // path, and a file already there is overwritten.
                            RCRuntimeStore v_store2 = new RCRuntimeStore(System.IO.Path.GetFileName(v_tmp_es_list[i]), "", "", System.DateTime.Now, "");
                            s_proc.fill_res_value(result, RCStrProcessor.EnStrProcType.STR_PROC_TYPE_N_ON_X, 0, v_store2);
                            string[] result2 = null;
                            result.get_rt_values(out result2);
                            if (result2.Length != 1)
                            {
                                throw new System.SystemException("Внутрення ошибка выполнения правила");
                            }

                            System.IO.File.Copy(v_tmp_es_list[i], result2[0], overwrite: true);
                            v_out_pathes_list.Add(result2[0]);
                        }

                        // save_uv_arch_res is part of the loop condition, so when it is false no
                        // receipt is copied even if the list is non-empty, yet the receipts still
                        // count in the summary.
                        for (int n = 0; n < v_tmp_arch_list.Count && save_uv_arch_res; n++)
                        {
                            RCRuntimeStore v_store3 = new RCRuntimeStore(System.IO.Path.GetFileName(v_tmp_arch_list[n]), "", "", System.DateTime.Now, "");
                            s_proc.fill_res_value(result, RCStrProcessor.EnStrProcType.STR_PROC_TYPE_N_ON_X, 0, v_store3);
                            string[] result3 = null;
                            result.get_rt_values(out result3);
                            if (result3.Length != 1)
                            {
                                throw new System.SystemException("Внутрення ошибка выполнения правила");
                            }

                            System.IO.File.Copy(v_tmp_arch_list[n], result3[0], overwrite: true);
                            v_out_pathes_list.Add(result3[0]);
                        }

                        // A filled backup mask receives both ES notices and archive receipts
                        // whatever save_uv_arch_res says.
                        if (result_secondary.get_filled_text() != "")
                        {
                            for (int k = 0; k < v_tmp_es_list.Count; k++)
                            {
                                RCRuntimeStore v_store4 = new RCRuntimeStore(System.IO.Path.GetFileName(v_tmp_es_list[k]), "", "", System.DateTime.Now, "");
                                s_proc.fill_res_value(result_secondary, RCStrProcessor.EnStrProcType.STR_PROC_TYPE_N_ON_X, 0, v_store4);
                                string[] result4 = null;
                                result_secondary.get_rt_values(out result4);
                                if (result4.Length != 1)
                                {
                                    throw new System.SystemException("Внутрення ошибка выполнения правила");
                                }

                                System.IO.File.Copy(v_tmp_es_list[k], result4[0], overwrite: true);
                                v_bkup_outpathes_list.Add(result4[0]);
                            }

                            for (int l = 0; l < v_tmp_arch_list.Count; l++)
                            {
                                RCRuntimeStore v_store5 = new RCRuntimeStore(System.IO.Path.GetFileName(v_tmp_arch_list[l]), "", "", System.DateTime.Now, "");
                                s_proc.fill_res_value(result_secondary, RCStrProcessor.EnStrProcType.STR_PROC_TYPE_N_ON_X, 0, v_store5);
                                string[] result5 = null;
                                result_secondary.get_rt_values(out result5);
                                if (result5.Length != 1)
                                {
                                    throw new System.SystemException("Внутрення ошибка выполнения правила");
                                }

                                System.IO.File.Copy(v_tmp_arch_list[l], result5[0], overwrite: true);
                                v_bkup_outpathes_list.Add(result5[0]);
                            }
                        }

                        // Summary for one input: with 2 ES notices, 1 archive receipt and
                        // save_uv_arch_res off, it shows counts 2 and 1 and 2 files in the
                        // result-folder line; the short text is the event title, the path lists go
                        // into its details.
                        string v_msg = "Входной файл " + System.IO.Path.GetFileName(r[j]) + " - обработано:";
                        v_msg = v_msg + " увед.о приеме ЭС " + v_tmp_es_list.Count + " штук,";
                        v_msg = v_msg + " увед.о приеме архивов " + v_tmp_arch_list.Count + " штук.";
                        string v_tmp_str2 = v_msg + "\r\nВыгружено в папку результата - " + v_out_pathes_list.Count + " файлов";
                        // The count line ends with a colon when paths follow and a period when the
                        // list is empty.
                        if (v_out_pathes_list.Count > 0)
                        {
                            v_tmp_str2 += ":\r\n";
                        }
                        else
                        {
                            v_tmp_str2 += ".\r\n";
                        }

                        for (int num = 0; num < v_out_pathes_list.Count; num++)
                        {
                            v_tmp_str2 = v_tmp_str2 + "   " + v_out_pathes_list[num] + "\r\n";
                        }

                        v_tmp_str2 = v_tmp_str2 + "\r\nВыгружено в папку бэкапа - " + v_bkup_outpathes_list.Count + " файлов";
                        if (v_bkup_outpathes_list.Count > 0)
                        {
                            v_tmp_str2 += ":\r\n";
                        }
                        else
                        {
                            v_tmp_str2 += ".\r\n";
                        }

                        for (int num2 = 0; num2 < v_bkup_outpathes_list.Count; num2++)
                        {
                            v_tmp_str2 = v_tmp_str2 + "   " + v_bkup_outpathes_list[num2] + "\r\n";
                        }

                        new REventContext(context, ELogLevel.UA_LOG_INFO, v_msg, v_tmp_str2).log();
                        // The field is set true in the constructor; with file backup the recoverer
                        // removes the input, otherwise it is deleted outright, and either way a
                        // deletion event is logged.
                        if (flag_in_files_removed)
                        {
                            if (context.get_rule_use_file_backup())
                            {
                                f_recvr.make_safe_delete(r[j]);
                            }
                            else
                            {
                                System.IO.File.Delete(r[j]);
                            }

                            new REventFileDel(r[j], context).log();
                        }

                        // Set after each fully handled file; a later failure with file backup off
                        // overwrites it with false.
                        run_result = true;
                    }
                }
                catch (System.SystemException excp)
                {
                    // A SystemException from any file, such as a mask resolving to more than one
                    // path, stops the loop; files handled before it keep their outputs and
                    // deletions.
                    new RexBaseException(excp);
                    run_result = false;
                    f_recvr.set_input_rule_files_reason_text(excp.Message);
                    context.set_last_rule_end_res(RCWorkContext.ELastRuleEndRes.LAST_RULE_RES_WAS_ERROR, excp.Message);
                }
            }
            else if (flag_may_block_process)
            {
                // No input: a blocking operation reports false with LAST_RULE_RES_NO_NEW_OP, a
                // non-blocking one reports true.
                run_result = false;
                context.set_last_rule_end_res(RCWorkContext.ELastRuleEndRes.LAST_RULE_RES_NO_NEW_OP);
            }
            else
            {
                run_result = true;
            }

            // Closes the run begun by reset_for_new_op on every path that does not throw.
            s_proc.end_op();
            return run_result;
        }
    }
}
