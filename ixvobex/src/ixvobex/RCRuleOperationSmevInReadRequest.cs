/*
 * Rule operation that picks up incoming message envelopes from a transport folder and a
 * base-storage folder, writes each processed attachment to a result path (and optionally to a
 * backup path), and logs one event per message. The constructor declares five input parameters and
 * two result masks. init_controls and save_from_controls_childs bind the parameters and the
 * extract_zip flag to the edit form, and load_xml_process_child_elem and get_xml_child_elems
 * persist that flag. In try_run, the string processor fills the runtime input values through an
 * InSmevFileEnumerator. Only if that enumerator reports it was called does a CbSmevInContext scan
 * both folders and hand back processed messages one at a time.
 */
using System;
using System.Collections.Generic;

namespace ixvobex
{
    class RCRuleOperationSmevInReadRequest : RCRuleOperationBase
    {
        /// <summary>
        /// Copied into op_name_idx by the constructor.
        /// </summary>
        public const int          OP_NAME_INDEX = 49;
        /// <summary>
        /// Passed to get_real_file_name and extract_zip_to_f_path for every message. It is stored
        /// as the &lt;extract_zip&gt; child element and shown as checkbox 7 on the edit form.
        /// </summary>
        public bool               extract_zip = true;

        public RCRuleOperationSmevInReadRequest()
        {
            this.op_name_idx = RCRuleOperationSmevInReadRequest.OP_NAME_INDEX;

            this.op_info =
                "IN\r\n" +
                " -  прием ответов по СМЭВ в адаптере Минкомсвязи\r\n\r\n" +
                "Входные параметры:\r\n" +
                " параметр 1 - список файлов.\r\n" +
                "    Тип:Файловый, список.\r\n";

            // try_run uses the five descriptors by index: 0 is the transport folder text, 1 is the
            // base-storage folder text, 2 and 3 go to the CbSmevInContext constructor, and 4 goes
            // to the enumerator.
            this.input_params = new RCOpArgDescriptor[5];
            this.input_params[0] = new RCOpArgDescriptor();
            this.input_params[0].arg_info = "путь у папке транспорта, входящих xml конвертов. (маска)";
            this.input_params[0].arg_name = "Входной список файлов";
            this.input_params[0].arg_type = RCOpArgType.OP_ARG_TYPE_FILE;
            this.input_params[0].is_file_type = true;
            this.input_params[0].is_list = true;

            this.input_params[1] = new RCOpArgDescriptor();
            this.input_params[1].arg_info = "путь к папке base-storage\\in адаптера Минкомсвязи";
            this.input_params[1].arg_name = "путь к папке base-storage\\in адаптера Минкомсвязи";
            this.input_params[1].arg_type = RCOpArgType.OP_ARG_TYPE_FILE;
            this.input_params[1].is_file_type = true;
            this.input_params[1].is_list = true;

            this.input_params[2] = new RCOpArgDescriptor();
            this.input_params[2].arg_info     = "название корневого элемента запроса";
            this.input_params[2].arg_name     = "название корневого элемента запроса";
            this.input_params[2].arg_type     = RCOpArgType.OP_ARG_TYPE_STRING;
            this.input_params[2].is_file_type = true;
            this.input_params[2].is_list      = true;

            this.input_params[3] = new RCOpArgDescriptor();
            this.input_params[3].arg_info     = "пространство имен";
            this.input_params[3].arg_name     = "пространство имен";
            this.input_params[3].arg_type     = RCOpArgType.OP_ARG_TYPE_STRING;
            this.input_params[3].is_file_type = false;
            this.input_params[3].is_list      = true;

            this.input_params[4] = new RCOpArgDescriptor();
            this.input_params[4].arg_info     = "название потока";
            this.input_params[4].arg_name     = "название потока";
            this.input_params[4].arg_type     = RCOpArgType.OP_ARG_TYPE_STRING;
            this.input_params[4].is_file_type = false;
            this.input_params[4].is_list      = true;


            // For each message this mask must expand to exactly one runtime value, otherwise
            // try_run throws and the run fails.
            this.result             = new RCOpArgDescriptor();
            this.result.arg_info    = "маска пути файлов назначения";
            this.result.arg_name    = "маска пути файлов назначения - задайте маску пути для АБС";
            this.result.arg_type    = RCOpArgType.OP_ARG_TYPE_FILE;
            this.result.is_list     = true;

            // Optional: when its filled text is empty, no backup copy is written and no backup
            // path is logged.
            this.result_secondary           = new RCOpArgDescriptor();
            this.result_secondary.arg_info  = "бэкап полученных файлов-ответов, маска пути файлов";
            this.result_secondary.arg_name  = "бэкап полученных файлов-ответов, маска пути файлов";
            this.result_secondary.arg_type  = RCOpArgType.OP_ARG_TYPE_FILE;
            this.result_secondary.is_list   = true;

            // Both flags go to fill_input_runtime_values. flag_may_block_process also decides what
            // try_run reports when the enumerator was never called.
            this.flag_in_files_removed  = true;
            this.flag_may_block_process = true;
        }


        public override void load_xml_process_child_elem(string elem_name, string elem_val)
        {
            // An empty or whitespace value leaves extract_zip unchanged, and other element names
            // are ignored. Boolean.Parse accepts "true" or "false" in any letter case and throws
            // FormatException on any other text.
            if (elem_name == "extract_zip" && elem_val.Trim() != "")
                this.extract_zip = Boolean.Parse(elem_val.Trim());
        }

        public override string get_xml_child_elems()
        {
            string st = "";
            // bool.ToString writes "True" or "False", which Boolean.Parse in
            // load_xml_process_child_elem reads back.
            st += "<extract_zip>" + this.extract_zip.ToString() + "</extract_zip>\r\n";

            return st;
        }

        public override bool is_RO_flag_may_block_process()
        {
            return true;
        }

        public override bool is_RO_flag_in_files_removed()
        {
            return false;
        }

        /// <summary>
        /// The base class copies its own parameters and extract_zip is copied here, so any new
        /// field of this class must also be copied here.
        /// </summary>
        public override RCRuleOperationBase create_copy()
        {
            RCRuleOperationSmevInReadRequest operation = new RCRuleOperationSmevInReadRequest();

            operation.copy_base_class_params_from(this);
            operation.extract_zip = this.extract_zip;

            return operation;
        }

        /**********/
        public override void init_controls(CFormRuleOpEdit op_form)
        {
            op_form.Text = this.get_sdt_form_capture(op_form.op_n_pos);
            op_form.init_base_geometry(0);
            op_form.fill_extra_params_panel();
            // Input parameters take form positions 1 to 5, and the zip checkbox uses position 7 in
            // both init_controls and save_from_controls_childs.
            op_form.fill_input_agr_ctrl(this.input_params[0], 1,  false, false, false, null, null);
            op_form.fill_input_agr_ctrl(this.input_params[1], 2,  false, false, false, null, null);
            op_form.fill_input_agr_ctrl(this.input_params[2], 3,  false, false, false, null, null);
            op_form.fill_input_agr_ctrl(this.input_params[3], 4,  false, false, false, null, null);
            op_form.fill_input_agr_ctrl(this.input_params[4], 5,  false , false, false, null, null);
            op_form.fill_input_cb (7, "Извлекать содержимое zip-архивов", this.extract_zip, true);
            op_form.fill_result_panel(this.result);
            op_form.fill_result_secondary_panel(this.result_secondary);
        }


        public override bool save_from_controls_childs(CFormRuleOpEdit op_form, 
                                                        byte   func1, 
                                                        byte   func2, 
                                                        byte   func3, 
                                                        PsDb   db_conn, 
                                                        RCRule p_rule)
        
        {
            // Only the checkbox is read back, and the method always reports success.
            op_form.get_input_cb (7, ref this.extract_zip);

            return true;
        }

        /**********/
        public override bool try_run(RCWorkContext  context,
                                     RCStrProcessor s_proc, 
                                     RCFileRecoverer f_recvr, 
                                     bool is_background_mode)
        {
            // Stays false unless a branch below sets it.
            bool res_val = false;

            //# ввод
            s_proc.reset_for_new_op();

            PsDb db_con = context.get_db_con();


            bool disp_on = RCLocalDbConfig.get_smev_req_disp_evt_monitoring_on (db_con);
            // Default scan period in seconds, used only when there is no database connection.
            // Otherwise the period comes from the current configuration.
            int  def_sl  = 60;

            if (db_con != null)
            {
                RCLocalDbConfig local_db_config = new RCLocalDbConfig(db_con);
                RCFnsConfig conf = local_db_config.get_current_fns311440_config();
                def_sl = conf.ex_sett_smev_in_scan_period_sec;
            }


            // The enumerator gets the monitoring switch, the current rule id, the text of
            // parameter 4 and the scan period. Whether it is called is decided inside
            // fill_input_runtime_values.
            InSmevFileEnumerator  in_smev_fe = new InSmevFileEnumerator(disp_on, context.get_curr_rule_id(), this.input_params[4].get_filled_text(), def_sl);

            s_proc.fill_input_runtime_values(this.input_params, this.get_op_name(), this.flag_in_files_removed, this.flag_may_block_process, f_recvr, null, in_smev_fe, null);


            context.get_f_data();

            CbSmevInContext smev_in_ctx = null;

            // If the enumerator was not called, there is no new input, and the else branches below
            // handle that case.
            if (in_smev_fe.get_was_called_status() == true)
            {
                try
                {

                    string   ind0_st   = this.input_params[0].get_filled_text().Trim();      //#  АС трафика
                    string   ind2_st   = this.input_params[1].get_filled_text().Trim();      //#  АС base-storage
                    smev_in_ctx        = new CbSmevInContext(context, this.input_params[2].get_filled_text(), this.input_params[3].get_filled_text());

                    string err_st      = "";

                    List<String> warn_list  = new List<string>();
                    List<String> info_list  = new List<string>();

                    // Scans the transport folder first. warn_list is replaced by the list this
                    // call returns through its out parameter.
                    res_val = smev_in_ctx.process_es_in_dir(ind0_st, out warn_list, out err_st);

                    // The base-storage folder is read only after the transport folder gave no
                    // error. Its warnings are added to those of the transport folder.
                    List<String> storage_warn_list = new List<string>();
                    if (res_val == true && err_st == "")
                        res_val = smev_in_ctx.process_in_storage_dir(ind2_st, out storage_warn_list, out err_st);
                    warn_list.AddRange(storage_warn_list);

                    // The success counter is incremented and buffered events are flushed whenever
                    // anything happened: a true result, any warning, or error text.
                    if (res_val == true || warn_list.Count != 0 || info_list.Count != 0 || err_st != "")
                    {
                        context.inc_succ_op_count();
                        context.flush_virtual_events();
                    }


                    BaseSmevIncMessageInfo inc_mess_info = null;
                    // Pulls processed messages until get_next_processed_es returns null. Each one
                    // arrives through inc_mess_info.
                    while (smev_in_ctx.get_next_processed_es(out inc_mess_info) != null)
                    {
                        // The runtime store carries the real file name (which depends on
                        // extract_zip) and the send time, and the result masks are expanded from
                        // it.
                        RCRuntimeStore rt_store = new RCRuntimeStore(inc_mess_info.get_real_file_name(this.extract_zip), "", "", inc_mess_info.smev_send_dt, "");

                        s_proc.fill_res_value(this.result, 
                                              RCStrProcessor.EnStrProcType.STR_PROC_TYPE_N_ON_X,
                                              0, 
                                              rt_store, false);

                        string[] rt_param_vals = null;
                        this.result.get_rt_values(out rt_param_vals);
                        // A SystemException thrown here is caught below, so the whole run returns
                        // false and records the message as the rule's error.
                        if (rt_param_vals.Length != 1)
                            throw new SystemException("Внутрення ошибка выполнения правила");

                        string cmd_line1st = rt_param_vals[0];
                        string cmd_line2nd = "";

                        // A failed copy to the result path puts a prefixed text in err_st and
                        // leaves the loop. Messages not yet fetched are neither written nor
                        // finalized in this run, and err_st is logged as an error further down.
                        if (inc_mess_info.extract_zip_to_f_path(this.extract_zip, cmd_line1st, out err_st) == false)
                        {
                            err_st = "Ошибка копирования файла в результирующую папку: " + err_st;
                            break;
                        }

                        // The backup copy is best-effort: a failure only adds a warning and the
                        // loop goes on to the next message.
                        if (this.result_secondary.get_filled_text() != "")
                        {
                            s_proc.fill_res_value(this.result_secondary,
                                                          RCStrProcessor.EnStrProcType.STR_PROC_TYPE_N_ON_X,
                                                          0, 
                                                          rt_store, false);

                            this.result_secondary.get_rt_values(out rt_param_vals);
                            if (rt_param_vals.Length != 1)
                                throw new SystemException("Внутренняя ошибка выполнения правила");

                            cmd_line2nd = rt_param_vals[0];

                            if (inc_mess_info.extract_zip_to_f_path(this.extract_zip, cmd_line2nd, out err_st) == false)
                            {
                                warn_list.Add("Ошибка копирования файла по пути бэкапа: " + err_st);
                            }
                        }

                        string short_info = "Принят новый архивный файл, client_id =" + inc_mess_info.client_id + ", msg_id=" + inc_mess_info.msg_id;

                        string      full_info = short_info + "\r\n";

                                 full_info += "Исходный xml файл конверта: " + inc_mess_info.cba_path + "\r\n";
                                 full_info += "Исходный файл вложения: " + inc_mess_info.attachment_name_found + "\r\n";
                                 full_info += "Файл выгружен по пути: " + cmd_line1st;
                        if (cmd_line2nd != "")
                                 full_info += "\r\nПуть бэкапа: " + cmd_line2nd;

                        // The ellipsis is added after full_info is built, so only the short text
                        // carries it.
                        short_info += "...";

                        REventContext ctx_event = new REventContext(context, 
                                                                    short_info, 
                                                                    full_info);
                        ctx_event.log();

                        // Finalization happens only after the file has been written to the result
                        // path and the event has been logged.
                        inc_mess_info.finalize();
                    }

                    // Warnings, including backup failures, are logged only after every message has
                    // been handled.
                    for (int i0 = 0; i0 < warn_list.Count; i0++)
                        new REventContext(context, ELogLevel.UA_LOG_WARN, warn_list[i0], warn_list[i0]).log();

                    for (int i0 = 0; i0 < info_list.Count; i0++)
                        new REventContext(context, ELogLevel.UA_LOG_WARN, info_list[i0], info_list[i0]).log();

                    // err_st holds the last folder-scan or copy error, if any.
                    if (err_st != "")
                        new REventContext(context, ELogLevel.UA_LOG_ERROR, err_st, err_st).log();
                }
                catch (SystemException sex)
                {
                    // Built from the caught exception and not thrown. The run then ends with a
                    // false result, and the message is recorded both for the input files and as
                    // the rule's last result.
                    new RexBaseException(sex);

                    res_val = false;

                    f_recvr.set_input_rule_files_reason_text(sex.Message);
                    context.set_last_rule_end_res(RCWorkContext.ELastRuleEndRes.LAST_RULE_RES_WAS_ERROR, sex.Message);

                }
            }
            else if (this.flag_may_block_process == true)
            {
                // With blocking allowed, the run reports that there was no new operation instead
                // of success.
                res_val = false;
                context.set_last_rule_end_res(RCWorkContext.ELastRuleEndRes.LAST_RULE_RES_NO_NEW_OP, "");
            }
            else
                res_val = true;

            // Reached on all three branches, before the result is returned.
            s_proc.end_op();

            return res_val;
        }
    }
}
