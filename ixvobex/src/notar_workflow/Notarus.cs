/*
 * Defines two rule operations for the notary 234-FZ exchange over SMEV through the ministry
 * adapter folders. One takes incoming request envelopes and copies their files into the ABS
 * folder; the other turns answer XML files into outgoing envelopes and can also emit emulated
 * answers. Each declares its parameters in its constructor, keeps its extra flags as child XML
 * elements, builds and reads its edit form, and validates on save. try_run does the work through a
 * Notary234InContext or Notary234OutContext, copies each processed message's cached files to the
 * result and backup masks, writes the message to the database and logs it. Notifications go out in
 * finally blocks, so they are sent whether processing succeeded or threw.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ixvobex;

namespace notar_workflow
{
    /// <summary>
    /// Incoming-side operation; index 58 identifies it among operation types. Its two flags
    /// round-trip through get_xml_child_elems and load_xml_process_child_elem, and create_copy
    /// copies them separately from the base parameters.
    /// </summary>
    class RCRuleOperationNotar234In : RCRuleOperationBase
    {
        public const int OP_NAME_INDEX = 58;	// NOTAR 234FZ IN
        /// <summary>
        /// Passed to get_cache_files_to_copy_abs and to the context; per the form label it adds
        /// .sig files to what is exported to the ABS folder.
        /// </summary>
        public bool copy_sig_to_abs = false;
        /// <summary>
        /// Passed to Notary234InContext; save_from_controls_childs rejects the form whenever this
        /// box is checked.
        /// </summary>
        public bool check_sig = false;

        public RCRuleOperationNotar234In()
   	    {
            this.op_name_idx = OP_NAME_INDEX;
            
            this.op_info = "NOTAR_234FZ_IN" + "\r\n" +
            " -  прием запросов Нотариата (234-ФЗ) через СМЭВ";
        
		    // Parameter 0 is the list of incoming envelope files, resolved at run time. Parameter
		    // 1 is a plain attachments-folder string and must be non-empty on save.
		    this.input_params = new RCOpArgDescriptor[2];
        
            this.input_params[0] = new RCOpArgDescriptor();
            this.input_params[0].arg_info = "Путь к папке адаптера Минцифры - входящих xml конвертов";
            this.input_params[0].arg_name = "Папка - входящие адаптера Минцифры";
            this.input_params[0].arg_type = RCOpArgType.OP_ARG_TYPE_FILE;
            this.input_params[0].is_file_type = true;
            this.input_params[0].is_list = true;
            
            this.input_params[1] = new RCOpArgDescriptor();
            this.input_params[1].arg_info = "Путь к папке адаптера Минцифры - вложений (входящие)";
            this.input_params[1].arg_name = "Папка - вложения (входящие) адаптера Минцифры";
            this.input_params[1].arg_type = RCOpArgType.OP_ARG_TYPE_STRING;
            this.input_params[1].is_file_type = false;
            this.input_params[1].is_list = false;

            // A per-file path mask: try_run expands it once for each cached file and expects
            // exactly one path back each time.
            this.result = new RCOpArgDescriptor();
            this.result.arg_info = "маска пути файлов назначения";
            this.result.arg_name = "маска пути файлов назначения - задайте маску пути для АБС";
            this.result.arg_type = RCOpArgType.OP_ARG_TYPE_FILE;
            this.result.is_list = true;

            this.result_secondary = new RCOpArgDescriptor();
            this.result_secondary.arg_info = "бэкап полученных файлов-ответов, маска пути файлов";
            this.result_secondary.arg_name = "бэкап полученных файлов-ответов, маска пути файлов";
            this.result_secondary.arg_type = RCOpArgType.OP_ARG_TYPE_FILE;
            this.result_secondary.is_list = true;

            // Both base flags are handed to fill_input_runtime_values, and flag_may_block_process
            // also sets try_run's result when no work was found.
            this.flag_in_files_removed = false;
            this.flag_may_block_process = true;
  	    }


        public override bool is_RO_flag_may_block_process() { return true; }
        public override bool is_RO_flag_in_files_removed() { return true; }
		

        public override RCRuleOperationBase create_copy()
		{
            RCRuleOperationNotar234In new_op = new RCRuleOperationNotar234In();
			new_op.copy_base_class_params_from(this);
            new_op.copy_sig_to_abs = this.copy_sig_to_abs;
            new_op.check_sig = this.check_sig;

			return new_op;
		}

        /// <summary>
        /// Called once per child element. Empty or whitespace values keep the current value, and
        /// text other than a boolean makes bool.Parse throw FormatException.
        /// </summary>
        public override void load_xml_process_child_elem(string elem_name, string elem_val)
		{
            if (elem_name == "copy_sig_to_abs" && elem_val.Trim() != "")
            {
                this.copy_sig_to_abs = bool.Parse(elem_val.Trim());
            }
            if (elem_name == "check_sig" && elem_val.Trim() != "")
            {
                this.check_sig = bool.Parse(elem_val.Trim());
            }
		}

        /// <summary>
        /// bool.ToString writes True or False, which bool.Parse reads back in
        /// load_xml_process_child_elem.
        /// </summary>
        public override string get_xml_child_elems()
		{
            return "<copy_sig_to_abs>" + this.copy_sig_to_abs.ToString() + "</copy_sig_to_abs>\r\n" +
                "<check_sig>" + this.check_sig.ToString() + "</check_sig>\r\n";
		}

        					 
        /// <summary>
        /// Control slots 1 and 2 hold the two folders and slots 3 and 5 the checkboxes;
        /// save_from_controls_childs reads the same slot numbers.
        /// </summary>
        public override void init_controls(CFormRuleOpEdit op_form)
        {
			//        add form header
			op_form.Text = get_sdt_form_capture(op_form.op_n_pos);
			op_form.init_base_geometry();

			//  fill inp folder panel
			op_form.fill_extra_params_panel();
			op_form.fill_input_agr_ctrl(this.input_params[0], 1, false, false, false);	// смэв
            op_form.fill_input_agr_ctrl(this.input_params[1], 2, false, false, false);  // смэв

            op_form.fill_input_cb(3, "Выгружать в папку АБС .sig файлы", this.copy_sig_to_abs, true);
            op_form.fill_input_cb(5, "Проверять подписи файлов", this.check_sig, true);

			//  fill result panel
			op_form.fill_result_panel(this.result);
            op_form.fill_result_secondary_panel(this.result_secondary);
        }
		
        public override bool save_from_controls_childs(CFormRuleOpEdit op_form, byte func1, byte func2, byte func3, PsDb db_conn, RCRule p_rule)
        {

            // Saving is refused unless a database connection is given and bit 0 of func3 is set;
            // for example func3 = 0x03 passes and 0x02 is refused.
            bool license_cond = true;
			
			if ( db_conn != null && (func3 & 1) > 0)
			{
			    license_cond = false;
			}
			
			if (license_cond)
			{
			    base_utils.ShowErrorMessage("Не поддерживается для данного типа лицензии.", "");
			    return false;
			}

            // The checkbox values are written into the fields before the checks below run, so they
            // are updated even when the save is then refused.
            op_form.get_input_cb(3, ref this.copy_sig_to_abs);
            op_form.get_input_cb(5, ref this.check_sig);
            if (this.check_sig)
            {
                base_utils.ShowErrorMessage("В текущей версии проверка подписи - не поддерживается.", "");
                return false;
            }

            // Only parameter 1 is required to be non-empty at this point.
            if (this.input_params[1].get_filled_text() == "")
            {
                base_utils.ShowErrorMessage("Значение параметра не должно быть пустым!", "");
                return false;
            }

            return true;
        }

        public override bool try_run(RCWorkContext context, RCStrProcessor s_proc, RCFileRecoverer f_recvr, bool is_background_mode)
		{
            bool result = false;
            // Clears the processor's per-operation state; it is paired with end_op at the bottom
            // of the method.
            s_proc.reset_for_new_op();
            PsDb con = context.get_db_con();


            //  enum files
            bool sign_scan_enabled = RCLocalDbConfig.get_smev_req_disp_evt_monitoring_on(con);
            // The enumerator receives the SMEV monitoring switch, the current rule id, a display
            // label and the minimum scan period in seconds from the local configuration. It is
            // then handed to fill_input_runtime_values together with the input parameters.
            int min_sec_period = (new RCLocalDbConfig(con)).get_current_fns311440_config().ex_sett_smev_in_scan_period_sec;
            InSmevFileEnumerator f_iterator = new InSmevFileEnumerator(sign_scan_enabled, context.get_curr_rule_id(), "Нотариат-234 ФЗ", min_sec_period);

            s_proc.fill_input_runtime_values(this.input_params, this.get_op_name(), 
                this.flag_in_files_removed, this.flag_may_block_process, f_recvr, null, f_iterator, null);

            RCfData f_data = context.get_f_data();


            string[] tmp_vals = new string[0];

            Notary234InContext nt_cont = null;
			
			// The enumerator's status decides whether processing runs; when it is false, the else
			// branch sets the result from flag_may_block_process.
			if (f_iterator.get_was_called_status()) 
			{
    			try
    			{	
                    string inp_files_dir_inp = this.input_params[0].get_filled_text().Trim();
                    string inp_files_atts_dir_inp = this.input_params[1].get_filled_text().Trim();

                    // напоминалки
                    List<RCNotify> notifyes = null;
                    // Active notifiers of the notary-234 type are collected before the context is
                    // built and handed to it, so it can send them in the finally block.
                    f_data.get_active_notificators(out notifyes, RCNotifyType.NOTIFY_TYPE_NOTAR_234);

                    // check_sig and copy_sig_to_abs go into the context and are also used below
                    // for the ABS copy set.
                    nt_cont = new Notary234InContext(con, TrGlobal.ProgDataAppDir, context, notifyes, check_sig, copy_sig_to_abs);
                    bool flag_es_found = false;

                    // Scans the envelope and attachment folders. If any message is found, one
                    // successful operation is counted and virtual events are flushed, whatever
                    // happens to the later copies.
                    nt_cont.process_es_in_dir(inp_files_dir_inp, inp_files_atts_dir_inp, out flag_es_found);
                    if (flag_es_found)
                    {
                        context.inc_succ_op_count();
                        context.flush_virtual_events();
                    }

                    EsNot234SmevData esdata = null;
                    // Drains the messages the context processed. Each message is copied to ABS and
                    // optionally backed up, then either written to the database or left for a
                    // later run.
                    while (nt_cont.get_next_processed_es(out esdata))
                    {

                        int err_cnt = 0;

                        // The ABS copy set depends on copy_sig_to_abs. result_dir takes the
                        // directory of the first file (i == 0) and is set only if that first copy
                        // succeeds.
                        List<string> cache_files = esdata.get_cache_files_to_copy_abs(this.copy_sig_to_abs);
                        string result_dir = "";
                        for (int i = 0; i < cache_files.Count; i++)
                        {
                            // Each file gets its own runtime store holding its file name, the
                            // current time, and the request's document date and guid. This lets
                            // STR_PROC_TYPE_N_ON_X expand the result mask separately for each
                            // file.
                            RCRuntimeStore op_ext_vars = new RCRuntimeStore(System.IO.Path.GetFileName(cache_files[i]), 
                                "", "", DateTime.Now, "");
                            op_ext_vars.set_notar234_params(esdata.get_req_dt_doc(), esdata.get_req_guid);

                            s_proc.fill_res_value(this.result, RCStrProcessor.EnStrProcType.STR_PROC_TYPE_N_ON_X, 0, op_ext_vars, false);

                            this.result.get_rt_values(out tmp_vals);

                            // A mask that expands to zero or several paths throws, which ends the
                            // whole run through the catch below and not just this message.
                            if (tmp_vals.Length != 1)
                            {
                                throw new SystemException("Внутрення ошибка выполнения правила");
                            }

                            // Any successful copy makes the operation's result true, even if other
                            // files of the same or another message fail.
                            if (file_utils.safe_copy_file(cache_files[i], tmp_vals[0], 5))
                            {
                                result = true;
                                s_proc.add_result_stat(tmp_vals[0]);
                                if (i == 0)
                                {
                                    result_dir = System.IO.Path.GetDirectoryName(tmp_vals[0]);
                                }
                            }
                            else
                            {
                                // The warning is recorded on both the message and the context;
                                // err_cnt then decides below whether the message is committed.
                                esdata.add_proc_warning_message("Ошибка копирования файлов в папку АБС, файл " + tmp_vals[0]);
                                nt_cont.internal_add_warning("Ошибка копирования файлов в папку АБС, файл " + tmp_vals[0]);
                                err_cnt++;
                            }
                        }

                        // Backup is optional: when the secondary mask is empty, nothing is copied.
                        if (this.result_secondary.get_filled_text() != "")
                        {
                            List<string> cache_files_backup = esdata.get_cache_files_to_copy_backup();
                            for (int i = 0; i < cache_files_backup.Count; i++)
                            {
                                // Backup stores carry DateTime.MinValue, whereas the ABS copies
                                // above carry the current time.
                                RCRuntimeStore op_ext_vars = new RCRuntimeStore(System.IO.Path.GetFileName(cache_files_backup[i]),
                                    "", "", DateTime.MinValue, "");
                                op_ext_vars.set_notar234_params(esdata.get_req_dt_doc(), esdata.get_req_guid);

                                s_proc.fill_res_value(this.result_secondary, RCStrProcessor.EnStrProcType.STR_PROC_TYPE_N_ON_X, 0, op_ext_vars, false);

                                this.result_secondary.get_rt_values(out tmp_vals);

                                if (tmp_vals.Length != 1)
                                {
                                    throw new SystemException("Внутренняя ошибка выполнения правила");
                                }

                                if (file_utils.safe_copy_file(cache_files_backup[i], tmp_vals[0], 5))
                                {
                                    // Only backup positions 0 and 3 are recorded on the message;
                                    // other positions are copied but not recorded. A failed backup
                                    // copy is only logged as a warning and does not stop the
                                    // database write.
                                    if (i == 0)
                                        esdata.set_backup_abs_f_path(tmp_vals[0]);
                                    else if (i == 3)
                                        esdata.set_backup_att_f_path(tmp_vals[0]);
                                }
                                else
                                {
                                    REventContext event_ctx = new REventContext(context, ELogLevel.UA_LOG_WARN,
                                        "Ошибка копирования файла запроса в папку бэкапа - " + tmp_vals[0]);
                                    event_ctx.log();
                                }
                            }
                        }
                        
                        // If every ABS copy succeeded, the message and its ABS directory are
                        // written to the database. Otherwise remove_in_cba_from_scan_db_cache is
                        // called, and, as the warning text says, the message's files will be
                        // processed again on the next iteration.
                        if (err_cnt == 0)
                        {
                            esdata.set_abs_result_dir(result_dir);
                            esdata.write_to_db(con);
                        }
                        else
                        {
                            esdata.add_proc_warning_message("Файлы сообщения будут повторно обработаны на следующей итерации для выгрузки в папку АБС");
                            esdata.remove_in_cba_from_scan_db_cache();
                        }

                        // The log event is produced in both cases, after the commit-or-retry
                        // decision.
                        esdata.generate_log_event(context, false);
                    }

    			}
                catch (SystemException se)
    			{
    			    // nt_cont is null when the failure came before the context was built;
    			    // otherwise the exception is passed to it before the notifications go out in
    			    // finally.
    			    if (nt_cont != null)
    			        nt_cont.advise_exception(se);
    			    RexBaseException rex_err2 = new RexBaseException(se);
    				result = false;
    				// The exception text is stored both as the reason attached to the input files
    				// and as the rule's last error result.
    				f_recvr.set_input_rule_files_reason_text(se.Message);
                    context.set_last_rule_end_res(RCWorkContext.ELastRuleEndRes.LAST_RULE_RES_WAS_ERROR, se.Message);
    			}
                finally
                {
                    // Runs on success and on failure alike, as long as the context was created.
                    if (nt_cont != null)
                        nt_cont.send_notifyes();
                }
			}
			else
			{
			    // With no work, a blocking operation returns false and reports
			    // LAST_RULE_RES_NO_NEW_OP, while a non-blocking one returns true.
			    if ( this.flag_may_block_process )
			    {
				result = false;
                context.set_last_rule_end_res(RCWorkContext.ELastRuleEndRes.LAST_RULE_RES_NO_NEW_OP, "");
			    }
			    else
			    {
				result = true;
			    }
			}

            s_proc.end_op();

            return result;
		}

    }




    /// <summary>
    /// Outgoing-side operation, index 59. It reads answer XML files and turns them into outgoing
    /// envelopes through Notary234OutContext, and it can also produce emulated answers for recent
    /// requests. Its three flags round-trip through XML and are copied by create_copy.
    /// </summary>
    class RCRuleOperationNotar234Out : RCRuleOperationBase
    {
        public const int OP_NAME_INDEX = 59;	// NOTAR 234FZ OUT
        /// <summary>
        /// When true, a certificate in parameter 5 becomes mandatory on save. The flag is passed to
        /// process_es_out, and per its form label it selects cryptcp instead of the API for
        /// signing.
        /// </summary>
        public bool use_crypt_cp_instead_api = false;
        /// <summary>
        /// Passed to Notary234OutContext's constructor; per the form label it renames files to keep
        /// them unique.
        /// </summary>
        public bool rename_files = true;
        /// <summary>
        /// Turns on the emulated-answer scan in try_run, which last_emul_scan throttles.
        /// </summary>
        public bool gen_emul_responses = true;

        public RCRuleOperationNotar234Out()
        {
            this.op_name_idx = OP_NAME_INDEX;

            this.op_info = "NOTAR_234FZ_OUT" + "\r\n" +
            " - обработка ответов и отправка по СМЭВ, Нотариат (234-ФЗ)";

            // Holds six parameters: the input mask, the information-system mnemonic, the adapter
            // attachments folder, the local outgoing archive path, the adapter sent folder and the
            // signing certificate. post_load_xml adds the sixth to configurations saved with only
            // five.
            this.input_params = new RCOpArgDescriptor[6];

            this.input_params[0] = new RCOpArgDescriptor();
            this.input_params[0].arg_info = "Входной список файлов. (маска)";
			this.input_params[0].arg_name = "Входной список файлов";
			this.input_params[0].arg_type = RCOpArgType.OP_ARG_TYPE_FILE;
			this.input_params[0].is_file_type = true;
			this.input_params[0].is_list = true;
            
            this.input_params[1] = new RCOpArgDescriptor();
            this.input_params[1].arg_info = "Мнемоника инф. системы";
            this.input_params[1].arg_name = "Мнемоника инф. системы";
            this.input_params[1].arg_type = RCOpArgType.OP_ARG_TYPE_STRING;
            this.input_params[1].is_file_type = false;
            this.input_params[1].is_list = false;

            this.input_params[2] = new RCOpArgDescriptor();
            this.input_params[2].arg_info = "Папка вложений адаптера Минцифры";
            this.input_params[2].arg_name = "Папка вложений адаптера Минцифры";
            this.input_params[2].arg_type = RCOpArgType.OP_ARG_TYPE_STRING;
            this.input_params[2].is_file_type = false;
            this.input_params[2].is_list = false;

            this.input_params[3] = new RCOpArgDescriptor();
            this.input_params[3].arg_info = "Локальный путь исходящих архивов";
            this.input_params[3].arg_name = "Локальный путь исходящих архивов";
            this.input_params[3].arg_type = RCOpArgType.OP_ARG_TYPE_STRING;
            this.input_params[3].is_file_type = false;
            this.input_params[3].is_list = false;

            this.input_params[4] = new RCOpArgDescriptor();
            this.input_params[4].arg_info = "Папка отправленных (/out/sent) адаптера Минцифры";
            this.input_params[4].arg_name = "Папка отправленных (/out/sent) адаптера Минцифры";
            this.input_params[4].arg_type = RCOpArgType.OP_ARG_TYPE_STRING;
            this.input_params[4].is_file_type = false;
            this.input_params[4].is_list = false;

            this.input_params[5] = new RCOpArgDescriptor();
            this.input_params[5].arg_info = "Подписывать ответ сертификатом:";
            this.input_params[5].arg_name = "Подписывать ответ сертификатом:";
            this.input_params[5].arg_type = RCOpArgType.OP_ARG_TYPE_AB_CRYPT;
            this.input_params[5].is_file_type = false;
            this.input_params[5].is_list = false;

            this.result = new RCOpArgDescriptor();
            this.result.arg_info = "Папка исходящих конвертов адаптера Минцифры";
            this.result.arg_name = "Папка исходящих конвертов адаптера Минцифры";
            this.result.arg_type = RCOpArgType.OP_ARG_TYPE_FILE;
            this.result.is_list = true;

            this.result_secondary = new RCOpArgDescriptor();
            this.result_secondary.arg_info = "Бэкап обработанных файлов, маска пути файлов";
            this.result_secondary.arg_name = "Бэкап обработанных файлов, маска пути для сохранения отправляемых файлов";
            this.result_secondary.arg_type = RCOpArgType.OP_ARG_TYPE_FILE;
            this.result_secondary.is_list = true;
            
            // Because this is true, try_run deletes each input file after its answer is processed
            // successfully.
            this.flag_in_files_removed = true;
            this.flag_may_block_process = true;

        }

        /// <summary>
        /// Upgrades a five-parameter configuration by copying slots 0 to 4 into a new array and
        /// appending a new certificate descriptor with no value. It assumes at least five entries
        /// exist, and it leaves arrays of six or more untouched.
        /// </summary>
        public override void post_load_xml()
        {
            if (this.input_params.Length < 6)
            {
                RCOpArgDescriptor[] new_in_params = new RCOpArgDescriptor[6];
                for (int i = 0; i < 5; i++)
                {
                    new_in_params[i] = this.input_params[i];
                }
                this.input_params = new_in_params;
                this.input_params[5] = new RCOpArgDescriptor();
                this.input_params[5].arg_info = "Подписывать ответ сертификатом:";
                this.input_params[5].arg_name = "Подписывать ответ сертификатом:";
                this.input_params[5].arg_type = RCOpArgType.OP_ARG_TYPE_AB_CRYPT;
                this.input_params[5].is_file_type = false;
                this.input_params[5].is_list = false;
            }
        }


        public override bool is_RO_flag_may_block_process() { return true; }
        public override bool is_RO_flag_in_files_removed() { return true; }


        public override RCRuleOperationBase create_copy()
        {
            RCRuleOperationNotar234Out new_op = new RCRuleOperationNotar234Out();
            new_op.copy_base_class_params_from(this);
            new_op.rename_files = this.rename_files;
            new_op.gen_emul_responses = this.gen_emul_responses;
            new_op.use_crypt_cp_instead_api = use_crypt_cp_instead_api;
            return new_op;
        }

        public override void load_xml_process_child_elem(string elem_name, string elem_val)
        {
            if (elem_name == "rename_files" && elem_val.Trim() != "")
            {
                this.rename_files = bool.Parse(elem_val.Trim());
            }
            if (elem_name == "gen_emul_responses" && elem_val.Trim() != "")
            {
                this.gen_emul_responses = bool.Parse(elem_val.Trim());
            }
            if (elem_name == "use_crypt_cp_instead_api" && elem_val.Trim() != "")
            {
                this.use_crypt_cp_instead_api = bool.Parse(elem_val.Trim());
            }
        }

        public override string get_xml_child_elems()
        {
            return "<gen_emul_responses>" + this.gen_emul_responses.ToString() + "</gen_emul_responses>\r\n" +
                "<rename_files>" + this.rename_files.ToString() + "</rename_files>\r\n" +
                "<use_crypt_cp_instead_api>" + this.use_crypt_cp_instead_api.ToString() + "</use_crypt_cp_instead_api>\r\n";
        }


        /// <summary>
        /// Shared by every instance in the process. The first try_run with emulation on only stamps
        /// the time, and later runs search at most once every two minutes. For example, with a
        /// stamp at 10:00, a run at 10:01 skips the search, and a run at 10:02:30 searches and
        /// re-stamps.
        /// </summary>
        protected static DateTime last_emul_scan = DateTime.MinValue;


        /// <summary>
        /// Slots 1 to 6 hold the parameters and slots 8 to 10 the checkboxes, matching the reads in
        /// save_from_controls_childs. Only the certificate slot is built with all three options set
        /// to true.
        /// </summary>
        public override void init_controls(CFormRuleOpEdit op_form)
        {
            //        add form header
            op_form.Text = get_sdt_form_capture(op_form.op_n_pos);
            op_form.init_base_geometry();

			//  fill inp folder panel
			op_form.fill_extra_params_panel();
			op_form.fill_input_agr_ctrl(this.input_params[0], 1, false, false, false);
            op_form.fill_input_agr_ctrl(this.input_params[1], 2, false, false, false);
            op_form.fill_input_agr_ctrl(this.input_params[2], 3, false, false, false);
            op_form.fill_input_agr_ctrl(this.input_params[3], 4, false, false, false);
            op_form.fill_input_agr_ctrl(this.input_params[4], 5, false, false, false);
            op_form.fill_input_agr_ctrl(this.input_params[5], 6, true, true, true);

            op_form.fill_input_cb(8, "При подписи использовать cryptcp (вместо API)", this.use_crypt_cp_instead_api, false);
            op_form.fill_input_cb(9, "Переменовывать файлы для уникальности", this.rename_files, true);
            op_form.fill_input_cb(10, "Формировать эмуляционные ответы", this.gen_emul_responses, false);

			//  fill result panel
			op_form.fill_result_panel(this.result);
            op_form.fill_result_secondary_panel(this.result_secondary);
        }
		
        public override bool save_from_controls_childs(CFormRuleOpEdit op_form, byte func1, byte func2, byte func3, PsDb db_conn, RCRule p_rule)
        {

            bool license_cond = true;

			// Uses the same gate as the incoming operation: a live connection and bit 0 of func3.
			if ( db_conn != null && (func3 & 1) > 0)
			{
			    license_cond = false;
			}
			
			if (license_cond)
			{
			    base_utils.ShowErrorMessage("Не поддерживается для данного типа лицензии", "");
			    return false;
			}

            // The mnemonic and the attachments folder are required.
            if (this.input_params[1].get_filled_text() == "" || this.input_params[2].get_filled_text() == "")
            {
                base_utils.ShowErrorMessage("Значения полей не должны быть пустыми!", "");
                return false;
            }

            //  check
            string not_fit_mask = "";
            // The input mask must carry a delay of at least 20 seconds. The mask string returned
            // in not_fit_mask must then end in .xml, ignoring case, as in the error text's
            // example.
            if (!op_form.check_delay_input_mask(20, out not_fit_mask))
            {
                base_utils.ShowErrorMessage("В маске пути входных файлов необходимо задать задержку не менее 20 сек.\r\n" +
                    "Например: C\\temp\\* << 20 sec", "");
                return false;
            }

            if (!not_fit_mask.ToLower().EndsWith(".xml"))
            {
                base_utils.ShowErrorMessage("В маску пути входных файлов необходимо задать с расширением *.xml!\r\n" +
                    "Например: C\\temp\\*.xml << 20 sec", "");
                return false;
            }

            // Checkbox slots 8, 9 and 10 map to the cryptcp, rename and emulation flags, the same
            // slots that init_controls filled.
            op_form.get_input_cb(8,ref this.use_crypt_cp_instead_api);
            op_form.get_input_cb(9, ref this.rename_files);
            op_form.get_input_cb(10, ref this.gen_emul_responses);
            

            // A certificate is required only for cryptcp signing. With the API, an empty selection
            // is accepted, and try_run then looks up the contact with an empty code.
            if (this.input_params[5].get_filled_text() == "" && this.use_crypt_cp_instead_api)
            {
                base_utils.ShowErrorMessage("Необходимо выбрать сертификат подписи!", "");
                return false;
            }
            return true;
        }

        public override bool try_run(RCWorkContext context, RCStrProcessor s_proc, RCFileRecoverer f_recvr, bool is_background_mode)
        {
            bool result = false;
            s_proc.reset_for_new_op();
            PsDb con = context.get_db_con();

            //  enum files
            s_proc.fill_input_runtime_values(this.input_params, this.get_op_name(), this.flag_in_files_removed,
                this.flag_may_block_process, f_recvr, null, null, null);

            string[] tmp_vals = null;
            List<EsNot234SmevData> emul_requests = new List<EsNot234SmevData>();

            // These are parameter 0's resolved input files; a null result is replaced by an empty
            // array so the Length checks below hold.
            this.input_params[0].get_rt_values(out tmp_vals);
            if (tmp_vals == null)
            {
                tmp_vals = new string[0];
            }
            RCfData f_data = context.get_f_data();

            string input_smev_code = this.input_params[1].get_filled_text();
            // The attachment and sent folders pass through complete_dir_path, while the outgoing
            // archive path is only trimmed.
            string input_smev_attachment_dir = file_utils.complete_dir_path( this.input_params[2].get_filled_text().Trim());
            string output_smev_dir = this.input_params[3].get_filled_text().Trim();
            string input_smev_sent_dir = file_utils.complete_dir_path(this.input_params[4].get_filled_text().Trim());


            List<REventRuleFileError> errs = new List<REventRuleFileError>();

            Notary234OutContext nt_cont = null;

            bool flag_sent_scanned = false;
            // The sent folder is scanned only on runs with no input files and a configured folder.
            // The dispatcher uses the same monitoring switch and scan period as the incoming
            // operation, and its return value becomes flag_sent_scanned.
            if (tmp_vals.Length == 0 && input_smev_sent_dir != "")
            {
                bool sign_scan_enabled = RCLocalDbConfig.get_smev_req_disp_evt_monitoring_on(con);
                int min_sec_period = (new RCLocalDbConfig(con)).get_current_fns311440_config().ex_sett_smev_in_scan_period_sec;
                flag_sent_scanned = RCSmevInReqDispatcher.try_run_smev_by_rule_id(sign_scan_enabled, min_sec_period,
                    context.get_curr_rule_id(), "Нотариат 234-ФЗ, по отправленным ранее");
            }

            if (this.gen_emul_responses)
            {
                if (last_emul_scan == DateTime.MinValue)
                    last_emul_scan = DateTime.Now;
                else if ( last_emul_scan.AddMinutes(2) < DateTime.Now)
                {
                    last_emul_scan = DateTime.Now;
                    // Finds emulation requests from the last seven days; emul_requests stays empty
                    // on every run where the scan is skipped.
                    emul_requests = Notary234OutContext.find_emul_requests(DateTime.Now.AddDays(-7), con);
                }
            }


            RCCryptoContact signer_cont = null;

            // The signing contact is looked up by parameter 5's code and, when found, caches its
            // settings from f_data. A null contact is still passed on to process_es_out.
            signer_cont = f_data.get_crypto_contact_by_strcode(this.input_params[5].get_filled_text());
            if (signer_cont != null)
            {
                signer_cont.cache_s_conf(f_data);
            }

            // There is work when input files exist, the sent folder was scanned, or emulation
            // requests were found.
            if (tmp_vals.Length != 0 || flag_sent_scanned || emul_requests.Count > 0)
            {
                try
                {
                    // напоминалки
                    List<RCNotify> notifyes = null;
                    f_data.get_active_notificators(out notifyes, RCNotifyType.NOTIFY_TYPE_NOTAR_234);

                    nt_cont = new Notary234OutContext(con, TrGlobal.ProgDataAppDir, context, this.rename_files);
                    nt_cont.set_notifyes(notifyes);
                    // After a sent-folder scan, the success count rises only if scan_cba_sent_dir
                    // returns true. Otherwise the branch was entered because of files or emulation
                    // requests, and the count rises at once.
                    if (flag_sent_scanned)
                    {
                        if (nt_cont.scan_cba_sent_dir(input_smev_sent_dir))
                        {
                            context.inc_succ_op_count();
                            context.flush_virtual_events();
                        }
                    }
                    else
                    {
                        context.inc_succ_op_count();
                        context.flush_virtual_events();
                    }

                    RCRuntimeStore op_ext_vars = null;
                    // The result mask is expanded without a runtime store and must give exactly
                    // one path. Its directory is the output folder used for both emulated and real
                    // answers.
                    s_proc.fill_res_value(this.result, RCStrProcessor.EnStrProcType.STR_PROC_TYPE_N_ON_X, 0, op_ext_vars, false);
                    string[] res_files = null;
                    this.result.get_rt_values(out res_files);

                    if (res_files.Length != 1)
                    {
                        throw new SystemException("Внутрення ошибка выполнения правила");
                    }

                    string output_dir_op_res = res_files[0];
                    string output_dir = file_utils.get_directory_name(output_dir_op_res);

                    // Emulated answers are produced, backed up, written and logged like real ones,
                    // but they never change result or delete any file.
                    foreach(EsNot234SmevData emul_req in emul_requests)
                    {
                        EsNot234SmevData esdata = null;
                        if (nt_cont.process_es_out_emul(emul_req, input_smev_code, output_dir, out esdata))
                        {
                            List<string> cache_files_backup = esdata.get_cache_files_to_copy_backup();
                            // The loop condition re-checks the secondary mask on each pass, so an
                            // empty mask skips backup. Only the first backup path is recorded on
                            // the message.
                            for (int j = 0; j < cache_files_backup.Count && this.result_secondary.get_filled_text() != ""; j++)
                            {      
                                 RCRuntimeStore op_ext_vars2 = new RCRuntimeStore(System.IO.Path.GetFileName(cache_files_backup[j]),
                                    "", "", DateTime.MinValue, "");
                                op_ext_vars2.set_notar234_params(esdata.get_req_dt_doc(), esdata.get_req_guid);

                                s_proc.fill_res_value(this.result_secondary, RCStrProcessor.EnStrProcType.STR_PROC_TYPE_N_ON_X, 0, op_ext_vars2, false);

                                this.result_secondary.get_rt_values(out res_files);

                                if (res_files.Length != 1)
                                {
                                    throw new SystemException("Внутренняя ошибка выполнения правила");
                                }

                                if (file_utils.safe_copy_file(cache_files_backup[j], res_files[0], 5))
                                {
                                    if (j == 0)
                                        esdata.set_backup_abs_f_path(res_files[0]);
                                }
                                else
                                {
                                    REventContext event_ctx = new REventContext(context, ELogLevel.UA_LOG_WARN,
                                        "Ошибка копирования файлов ответа в папку бэкапа - " + res_files[0]);
                                    event_ctx.log();
                                }
                            }
                            esdata.write_to_db(con);
                            esdata.generate_log_event(context, false);

                        }
                    }
                    
                    // Real answers are handled in input order, and each outcome decides whether
                    // the loop goes on.
                    for (int i = 0; i < tmp_vals.Length; i++)
                    {
                        string op_err_msg = "";
                        EsNot234SmevData esdata = null;
                        string error_att_file = "";
                        // On failure, error_att_file may name an extra file to report alongside
                        // the input, and op_err_msg carries the reason.
                        if (!nt_cont.process_es_out(tmp_vals[i], signer_cont, this.use_crypt_cp_instead_api, out error_att_file,
                            input_smev_code, input_smev_attachment_dir, output_smev_dir, output_dir, out esdata, out op_err_msg))
                        {
                            List<string> comment_files = new List<string>();
                            comment_files.Add(tmp_vals[i]);
                            if (error_att_file != "")
                            {
                                comment_files.Add(error_att_file);
                            }
                            REventRuleFileError ev_f_err = new REventRuleFileError(f_recvr, context, op_err_msg, comment_files);
                            ev_f_err.log();
                            errs.Add(ev_f_err);
                            // With file backup on, a bad file is logged and skipped and result is
                            // set true. With it off, the error is recorded as the rule's last
                            // result and the remaining files are not processed in this run.
                            if ( context.get_rule_use_file_backup() )
                            {
                                result = true; // этот файл неисправен - ошибка сгенерена, если надо - бэкап
                                continue;
                            }
                            else
                            {
                                result = false;
                                context.set_last_rule_end_res(RCWorkContext.ELastRuleEndRes.LAST_RULE_RES_WAS_ERROR, op_err_msg);
                                break;
                            }
                        }


                        // ok
                        List<string> cache_files_backup = esdata.get_cache_files_to_copy_backup();
                        // Follows the same backup rule as for emulated answers: it runs only with
                        // a non-empty mask and records only position 0.
                        for (int j = 0; j < cache_files_backup.Count && this.result_secondary.get_filled_text() != "" ; j++)
                        {
                            RCRuntimeStore op_ext_vars2 = new RCRuntimeStore(System.IO.Path.GetFileName(cache_files_backup[j]), 
                                "", "", DateTime.MinValue, "");
                            op_ext_vars2.set_notar234_params(esdata.get_req_dt_doc(), esdata.get_req_guid);
                            
                            s_proc.fill_res_value(this.result_secondary, RCStrProcessor.EnStrProcType.STR_PROC_TYPE_N_ON_X, 0, op_ext_vars2, false);
                            
                            this.result_secondary.get_rt_values(out res_files);
                            
                            if (res_files.Length != 1)
                            {
                                throw new SystemException("Внутренняя ошибка выполнения правила");
                            }

                            if (file_utils.safe_copy_file(cache_files_backup[j], res_files[0], 5))
                            {
                                if (j == 0)
                                    esdata.set_backup_abs_f_path(res_files[0]);
                            }
                            else
                            {
                                REventContext event_ctx = new REventContext(context, ELogLevel.UA_LOG_WARN,
                                    "Ошибка копирования файлов ответа в папку бэкапа - " + res_files[0]);
                                event_ctx.log();
                            }
                        }

                        // The message is written and logged before its input is deleted.
                        esdata.write_to_db(con);
                        esdata.generate_log_event(context, false);

                        // The flag is set true in the constructor. The error attachment is deleted
                        // directly; the input goes through f_recvr.make_safe_delete when file
                        // backup is on and through File.Delete otherwise. One event then lists all
                        // removed paths.
                        if (this.flag_in_files_removed)
                        {
                            List<string> f_to_del_comm = new List<string>();
                            f_to_del_comm.Add(tmp_vals[i]);
                            if (error_att_file != "")
                            {
                                f_to_del_comm.Add(error_att_file);
                                System.IO.File.Delete(error_att_file);
                            }
                            if ( context.get_rule_use_file_backup() )
                            {
                                f_recvr.make_safe_delete(tmp_vals[i]);
                            }
                            else
                            {
                                System.IO.File.Delete(tmp_vals[i]);
                            }

                            REventFileDel.REventFileDel_generate(f_to_del_comm.ToArray(), context, "");
                        }
                        // Set after each successful file, so a run with file backup on still
                        // returns true even after skipping failed files.
                        result = true;
                    } // по файлам
                } // try
                catch (SystemException se)
                {
                    // Any SystemException, including the single-path checks above, ends the whole
                    // batch: result becomes false, the reason is recorded, and the context, if it
                    // exists, sends a notification about the exception.
                    RexBaseException rex_err2 = new RexBaseException(se);
                    result = false;
                    f_recvr.set_input_rule_files_reason_text(se.Message);
                    context.set_last_rule_end_res(RCWorkContext.ELastRuleEndRes.LAST_RULE_RES_WAS_ERROR, se.Message);
                    if (nt_cont != null)
                    {
                        nt_cont.send_notify_on_base_exception(se);
                    }
                }
                finally
                {

                    // Error notifications go out only when some file failed; the processed
                    // notification follows whenever the context exists.
                    if (nt_cont != null)
                    {
                        if (errs.Count > 0)
                            nt_cont.send_notifyes_on_proc_errors(errs);
                        nt_cont.send_notifyes_on_processed();
                    }
                }

            }
            else
            {
                // With no work, a blocking operation returns false with LAST_RULE_RES_NO_NEW_OP,
                // and a non-blocking one returns true.
                if (this.flag_may_block_process)
                {
                    result = false;
                    context.set_last_rule_end_res(RCWorkContext.ELastRuleEndRes.LAST_RULE_RES_NO_NEW_OP, "");
                }
                else
                {
                    result = true;
                }
            }

            // Closes the per-operation state opened by reset_for_new_op.
            s_proc.end_op();

            return result;
        }

    }
}
