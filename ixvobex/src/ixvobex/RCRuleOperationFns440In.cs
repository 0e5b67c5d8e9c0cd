/*
 * Implements a workflow rule operation that takes in incoming 440-P files. It defines three input
 * parameters (file mask, recipient contact, input stream type) and two result path masks, saves
 * them to and loads them from XML, and fills and validates the rule edit form. try_run picks a
 * file enumerator from the stream type and the SMEV archive mode, checks the license key, and for
 * SMEV streams handles delivery receipts and emulation requests. It then feeds the input files to
 * a Cb440311InContext archiver and unpacks them inside one DB transaction. Each result file is
 * mapped to a destination by the result mask, and after commit the inputs are deleted and the
 * results copied out.
 */
using cb_workflow;
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;

namespace ixvobex
{
    internal class RCRuleOperationFns440In : RCRuleOperationBase
    {
        /// <summary>
        /// Controls whether receipts classified at the check in try_run (IZVTUB receipts and "afn_"
        /// FNS receipts) are exported to the destination folder. It is copied in create_copy, saved
        /// as &lt;save_izvtub&gt;, and bound to form checkbox 5.
        /// </summary>
        bool save_izvtub = false; //выгружать в папку АБС квитанции ТУ БР (ИЗВТУБ)

        /// <summary>
        /// Builds the default descriptors: three input parameters, the main result mask and the
        /// backup (secondary) result mask. load_from_xml later replaces the input and result
        /// descriptors from saved XML.
        /// </summary>
        public RCRuleOperationFns440In():base()
        {
            op_name_idx = 21;
            op_info = "FNS440_IN\r\n - обработка файлов по 440-П на прием\r\n" +
                        "Входные параметры:\r\n" +
                        " параметр 1 - список файлов.\r\n    " +
                        "Тип:Файловый, список.\r\n" +
                        " параметр 2 - банк получатель СКЗИ-абонент.\r\n    " +
                        "Тип:Контакт\r\n" +
                        "Результат:\r\n    " +
                        "Тип:Файловый, список.\r\n" +
                        "  путь назначения. задаётся\r\n" +
                        "  через <RES_NAME>,<RES_EXT>";

            // Exactly three slots; the third is filled by init_input_par_3, so the constructor and
            // post_load_xml produce the same stream-type descriptor.
            input_params = new RCOpArgDescriptor[3];

            input_params[0] = new RCOpArgDescriptor();
            input_params[0].arg_info = "входной список файлов. (маска)";
            input_params[0].arg_name = "Входной список файлов";
            input_params[0].arg_type = RCOpArgType.OP_ARG_TYPE_FILE;
            input_params[0].is_file_type = true;//это файловый тип или нет
            input_params[0].is_list = true;

            input_params[1] = new RCOpArgDescriptor();
            input_params[1].arg_info = "абонент-получатель";
            input_params[1].arg_name = "абонент-получатель";
            input_params[1].arg_type = RCOpArgType.OP_ARG_TYPE_AB_CRYPT;//это контакт 
            input_params[1].is_file_type = false;//это файловый тип или нет
            input_params[1].is_list = false;

            init_input_par_3();

            result = new RCOpArgDescriptor();
            result.arg_info = "маска пути файлов назначения";
            result.arg_name = "маска пути файлов назначения - задайте маску пути входных файлов для АБС";
            result.arg_type = RCOpArgType.OP_ARG_TYPE_FILE;
            result.is_list = true;

            result_secondary = new RCOpArgDescriptor();
            result_secondary.arg_info = "бэкап полученных файлов, маска пути файлов";
            result_secondary.arg_name = "бэкап полученных файлов, маска пути для сохранения полученных входных файлов";
            result_secondary.arg_type = RCOpArgType.OP_ARG_TYPE_FILE;
            result_secondary.is_list = true;
            // These defaults are what pack_to_xml saves until load_from_xml or a copy overwrites
            // them. try_run reads flag_may_block_process when there is nothing to process.
            flag_in_files_removed = true;
            flag_may_block_process = true;
        }

        /// <summary>
        /// Creates the "input stream type" string parameter at index 2, pre-filled with the text
        /// form of FNS_IN_SORT_440. With that default, try_run runs the plain 440 path and needs no
        /// SMEV license bit.
        /// </summary>
        protected void init_input_par_3()
        {
            input_params[2] = new RCOpArgDescriptor();
            input_params[2].arg_info = "тип входного потока";
            input_params[2].arg_name = "тип входного потока";
            input_params[2].arg_type = RCOpArgType.OP_ARG_TYPE_STRING;
            input_params[2].is_file_type = false;//это файловый тип или нет
            input_params[2].is_list = false;
            input_params[2].fill_param_value(FnsWorkFlow.EFns440OptInArchSortingToStr(EFns440OptInArchSorting.FNS_IN_SORT_440));
        }

        /// <summary>
        /// Adapts a configuration loaded from XML. A two-element parameter array is widened to
        /// three by copying both entries and appending the default stream type. The stored
        /// stream-type text is then passed through OldStInEsSortingTo2026. An empty return means no
        /// remapping applies, so the existing value is kept.
        /// </summary>
        public override void post_load_xml()
        {
            if (input_params.Length == 2)//расширяем массив параметров на +1 элемент
            {
                RCOpArgDescriptor[] p_op = new RCOpArgDescriptor[3];
                p_op[0] = input_params[0];
                p_op[1] = input_params[1];
                input_params = p_op;
                init_input_par_3();
            }

            string new_type = FnsWorkFlow.OldStInEsSortingTo2026(input_params[2].get_filled_text());
            if (new_type != "")
            {
                input_params[2].fill_param_value(new_type);
            }
        }

        /// <summary>
        /// These return fixed values, independent of the flag fields that load_from_xml and
        /// pack_to_xml persist.
        /// </summary>
        public override bool is_RO_flag_may_block_process() { return false; }
        public override bool is_RO_flag_in_files_removed() { return true; }

        /// <summary>
        /// The constructor rebuilds the descriptors, then copy_base_class_params_from brings over
        /// the base state. save_izvtub belongs to this class only, so it has to be copied by hand.
        /// </summary>
        public override RCRuleOperationBase create_copy()
        {
            RCRuleOperationFns440In op_fns440_in = new RCRuleOperationFns440In();
            op_fns440_in.copy_base_class_params_from(this);
            op_fns440_in.save_izvtub = save_izvtub; //локальная переменная класса для сохранения в ИЗВТУБ

            return op_fns440_in;
        }

        /// <summary>
        /// Starts by nulling result and input_params, so a blank string leaves both null.
        /// result_secondary is not reset and keeps its constructor value unless the XML carries
        /// one.
        /// </summary>
        public override void load_from_xml(string xml_str)
        {
            result = null;
            input_params = null;
            if (xml_str.Trim() == "")
                return;

            XmlDocument xml_doc = new XmlDocument();
            StringReader str_reader = new StringReader(xml_str);
            xml_doc.Load(str_reader);
            // Only the first element named after get_real_type_name() is used. The XmlNodeList
            // indexer returns null when there is no such element, which the next check handles.
            XmlNode fns_node = xml_doc.GetElementsByTagName(get_real_type_name())[0];
            if (fns_node == null)
                return;

            XmlElement sub_node = null;
            // Every child is cast to XmlElement and matched by name. Unknown element names are
            // ignored, so extra tags do no harm.
            for (int i = 0; i < fns_node.ChildNodes.Count; i++)
            {
                sub_node = (XmlElement)fns_node.ChildNodes[i];
                if (sub_node.Name == "flag_in_files_removed") { 
                    // Compared with bool.TrueString, which is "True", using case-sensitive string
                    // equality. pack_to_xml writes bool.ToString(), which matches. A hand-written
                    // "true" in lower case reads as false.
                    flag_in_files_removed = sub_node.InnerText == bool.TrueString;
                }
                if (sub_node.Name == "flag_may_block_process")
                {
                    flag_may_block_process = sub_node.InnerText == bool.TrueString;
                }
                if(sub_node.Name == "save_izvtub")
                {
                    save_izvtub = sub_node.InnerText == bool.TrueString;
                }

                if (sub_node.Name == "RCOpArgDescriptor")
                {
                    // Input descriptors are appended in document order, and the array grows by one
                    // element each time. For example, three input_params elements give lengths 1,
                    // 2, then 3. A file with only two ends at length 2, which post_load_xml then
                    // widens.
                    if (sub_node.GetAttribute("field_name") == "input_params")
                    {
                        RCOpArgDescriptor op_arg_d = null;
                        op_arg_d = new RCOpArgDescriptor(sub_node.OuterXml);
                        if (input_params == null)
                        {
                            input_params = new RCOpArgDescriptor[1];
                            input_params[0] = op_arg_d;
                        }
                        else
                        {
                            RCOpArgDescriptor[] p_op = new RCOpArgDescriptor[input_params.Length + 1];
                            for (int j = 0; j < input_params.Length; j++)
                                p_op[j] = input_params[j];
                            p_op[input_params.Length] = op_arg_d;
                            input_params = p_op;
                        }
                    }
                    if (sub_node.GetAttribute("field_name") == "result")
                    {
                        result = new RCOpArgDescriptor(sub_node.OuterXml);
                    }
                    // Only replaced when a descriptor already exists. Because the constructor
                    // always creates one, this normally succeeds.
                    if (sub_node.GetAttribute("field_name") == "result_secondary" && result_secondary != null)
                    {
                        result_secondary = new RCOpArgDescriptor(sub_node.OuterXml);
                    }
                }
            }
        }

        /// <summary>
        /// Writes the same element names that load_from_xml reads: the three flags as
        /// bool.ToString() text, then each descriptor tagged by its field name. Null arrays or
        /// descriptors are simply skipped. hash_mode is passed through unchanged to each
        /// descriptor's own serializer.
        /// </summary>
        public override string pack_to_xml(bool hash_mode = false)
        {
            string pack_str = "";
            pack_str = "<" + get_real_type_name() + ">\r\n";
            pack_str += "<flag_in_files_removed>" + flag_in_files_removed.ToString() + "</flag_in_files_removed>\r\n";
            pack_str += "<flag_may_block_process>" + flag_may_block_process.ToString() + "</flag_may_block_process>\r\n";
            pack_str += "<save_izvtub>" + save_izvtub.ToString() + "</save_izvtub>\r\n";

            if (input_params != null)
            {
                for (int k = 0; k < input_params.Length; k++)
                {
                    pack_str += input_params[k].pack_to_xml("input_params", hash_mode);
                    pack_str += "\r\n";
                }
            }

            if (result != null)
            {
                pack_str += result.pack_to_xml("result", hash_mode);
                pack_str += "\r\n";
            }

            if (result_secondary != null)
            {
                pack_str += result_secondary.pack_to_xml("result_secondary", hash_mode);
                pack_str += "\r\n";
            }

            pack_str += "</" + get_real_type_name() + ">\r\n";
            return pack_str;
        }

        /// <summary>
        /// Fills the edit form. Parameters go to rows 1 to 3, and row 3 is restricted to the list
        /// of stream-type strings from FnsWorkFlow. save_izvtub goes to checkbox slot 5, which
        /// save_from_controls_childs reads back with the same index.
        /// </summary>
        public override void init_controls(CFormRuleOpEdit op_form)
        {
            //автозаполнение
            op_form.Text = get_sdt_form_capture(op_form.op_n_pos);
            op_form.init_base_geometry(0);
            op_form.fill_extra_params_panel();
            op_form.fill_input_agr_ctrl(input_params[0], 1, false, false, false, null, null);
            op_form.fill_input_agr_ctrl(input_params[1], 2, false, false, false, null, null);
            op_form.fill_input_agr_ctrl(input_params[2], 3, false, false, false, FnsWorkFlow.enum_ens_440_in_arch_sorting_str_list(), null);
            op_form.fill_input_cb(5, "Выгружать в папку АБС квитанции ТУ БР", save_izvtub, true);

            op_form.fill_result_panel(result);
            op_form.fill_result_secondary_panel(result_secondary);
        }

        //после автозаполнения, для проверки и сохранения дополнительных настроек операции - доп. чекбоксы и т.п.
        public override bool save_from_controls_childs(CFormRuleOpEdit op_form, byte func1, byte func2, byte func3, PsDb db_conn, RCRule p_rule)
        {
            // Read before validation, so save_izvtub takes the checkbox value even when this
            // method returns false.
            op_form.get_input_cb(5, ref save_izvtub);

            // The stream type must be one of the exact strings in the enumerated list; free text
            // is rejected and the form save fails.
            if (!FnsWorkFlow.enum_ens_440_in_arch_sorting_str_list().Contains(input_params[2].get_filled_info_text()))
            {
                base_utils.ShowErrorMessage("Тип входного потока - введено некорректное значение!", "");
                return false;
            }

            // Any stream type other than FNS_IN_SORT_440 requires bit 0x01 of func2. For example,
            // func2 = 0x02 gives (0x02 & 0x01) == 0, so the error is shown and the method returns
            // false.
            if (FnsWorkFlow.StrToEFns440OptInArchSorting(input_params[2].get_filled_info_text()) != EFns440OptInArchSorting.FNS_IN_SORT_440)
                if ((func2 & 0x01) == 0)
                {
                    base_utils.ShowErrorMessage("Лицензия не поддерживает расширение для СМЭВ!", "");
                    return false;
                }

            // The SMEV 403 and 6952 types are checked against the same func2 bit.
            if (FnsWorkFlow.StrToEFns440OptInArchSorting(input_params[2].get_filled_info_text()) == EFns440OptInArchSorting.FNS_IN_SORT_SMEV_403
                || FnsWorkFlow.StrToEFns440OptInArchSorting(input_params[2].get_filled_info_text()) == EFns440OptInArchSorting.FNS_IN_SORT_SMEV_6952)
            {
                if ((func2 & 0x01) == 0)
                {
                    base_utils.ShowErrorMessage("Лицензия не поддерживает расширение для СМЭВ!", "");
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// When try_run is called with is_background_mode true, it clears the input parameters
        /// instead of resolving them.
        /// </summary>
        public override bool is_background_mode_supported()
        {
            return true;
        }

        //исполнение операции приёма файлов по 440-П
        public override bool try_run(RCWorkContext context, RCStrProcessor s_proc, RCFileRecoverer f_recvr, bool is_background_mode)
        {
            //результат выполнения операции
            bool op_processed = false;

            // Pairs with s_proc.end_op() at the end of try_run, which runs on every path,
            // including after a caught exception.
            s_proc.reset_for_new_op();

            bool is_smev_ack_needed = false;
            EFns440OptInArchSorting sorting_type = EFns440OptInArchSorting.FNS_IN_SORT_440;
            // Older two-parameter configurations keep the 440 default. Any other parsed stream
            // type marks the run as SMEV, which later triggers the SMEV license check and the
            // emulation answers.
            if (input_params.Length > 2)
            { 
                sorting_type = FnsWorkFlow.StrToEFns440OptInArchSorting(input_params[2].get_filled_text());
                if(sorting_type != EFns440OptInArchSorting.FNS_IN_SORT_440)
                    is_smev_ack_needed = true;
            }

            // Plain 440 uses the default enumerator. It is replaced only when the configured SMEV
            // archive mode is FNS_IN_ARCH_MODE_SMEV_CBA and the stream is one of the three SMEV
            // kinds.
            RCFileEnumerator db_f_en = new Cb440InFileEnumerator();
            PsDb db_conn = context.get_db_con();
            var fns_config = new RCLocalDbConfig(db_conn).get_current_fns311440_config();
            //смев - подтверждения - для входящих СМЭВ и СМЭВ_КВИТАНЦИИ по 403-В и 6952-у
            bool is_act_smev = false;
            if (fns_config.smev_in_arch_mode == EFns440OptArchModeSMEV.FNS_IN_ARCH_MODE_SMEV_CBA)
            {
                if (sorting_type == EFns440OptInArchSorting.FNS_IN_SORT_SMEV || sorting_type == EFns440OptInArchSorting.FNS_IN_SORT_SMEV_403
                    || sorting_type == EFns440OptInArchSorting.FNS_IN_SORT_SMEV_6952)
                    is_act_smev = true;
            }

            //для СМЭВ - отдельный перечислитель входных файлов
            if (is_act_smev)
            {
                // The monitoring flag is read from the local DB configuration and only passed to
                // the SMEV enumerator.
                bool model6952_monitor_enabled = RCLocalDbConfig.get_smev_req_disp_evt_monitoring_on(db_conn);

                db_f_en = new Cb440InSmevFileEnumerator(fns_config, context, is_background_mode, sorting_type, model6952_monitor_enabled);
            }
            // In interactive mode the input masks are resolved through the chosen enumerator,
            // which fills the runtime values read just below.
            if (!is_background_mode)//в фоновом режиме проверку делаем откуда-то из другого места.
                s_proc.fill_input_runtime_values(input_params, get_op_name(), flag_in_files_removed, flag_may_block_process, f_recvr, null, db_f_en, null);
            else
                clear_input_params();//входные параметры в фоновом режиме не используем

            string[] files_to_scr;//исходные файлы - 440-П
            input_params[0].get_rt_values(out files_to_scr);
            // A null list becomes an empty array, so the per-file loops run zero times instead of
            // failing.
            if (files_to_scr == null)
                files_to_scr = new string[0];
            
            RCfData f_data = context.get_f_data();
            RCSignaContact abs_contact = null;
            RCSignaContext sign_ctx = null; //контекст СКЗИ - для СМЭВ 403 и 6952 не используется

            // SMEV 403 and 6952 inputs are not encrypted, so no recipient contact is looked up for
            // them. For other types the contact comes from the text of parameter 2 and its signing
            // configuration is cached. A null result is rejected later, inside the try block.
            if (sorting_type != EFns440OptInArchSorting.FNS_IN_SORT_SMEV_403 && sorting_type != EFns440OptInArchSorting.FNS_IN_SORT_SMEV_6952)
            {
                abs_contact = f_data.get_scontact_by_strcode(input_params[1].get_filled_text());
                if (abs_contact != null)
                    abs_contact.cache_s_conf(f_data);
            }

            //для оповещения о возникновении запуска правил обработки входящих 440П документов 
            System.Collections.Generic.List<RCNotify> notif_list;
            // The active FNS_440 notifiers are shared by the receipt context and by the archiver.
            f_data.get_active_notificators(out notif_list, RCNotifyType.NOTIFY_TYPE_FNS_440);
            //ошибки обработки входных файлов и ошибки выполнения
            System.Collections.Generic.List<REventRuleFileErrorFns440In> rule_file_errors = new System.Collections.Generic.List<REventRuleFileErrorFns440In>();
            System.Collections.Generic.List<REventRuleFileErrorFns440In> run_time_errors = new System.Collections.Generic.List<REventRuleFileErrorFns440In>();
            // The flag starts as "not supported" and is cleared only when the key is non-empty,
            // decodes, and has bit 0x04 set. A CRC mismatch against LicensedTo or an expired date
            // sets it back. For example, functions 0x05 would clear it, but an expiry date before
            // DateTime.Now restores it. An empty key leaves it set, so any run with work throws.
            bool does_not_support_key_assignment = true;
            // The SMEV flag starts cleared. It becomes set only when the run is SMEV, decode_key2
            // succeeds, and bit 0x01 of licensed_functions2 is off.
            bool does_not_support_key_assignment_smev = false;
            var aconf = new RCLocalDbConfig(db_conn).get_current_auth_config(); //проверить назначение ключа

            //для расширенных возможностей в ключе
            if (aconf.EncodedKey != "")
            {
                byte[] crc; DateTime exp_date; byte licensed_functions = 0x00;
                byte licensed_functions2 = 0x00; byte licensed_functions3 = 0x00;
                if (CRAuthModel.decode_key(aconf.EncodedKey, out crc, out exp_date, out licensed_functions))
                {
                    if ((licensed_functions & 0x04) > 0)
                        does_not_support_key_assignment = false;
                }
                byte[] data_crc;
                CRAuthModel.my_crc32(aconf.LicensedTo, out data_crc);
                if (!CRAuthModel.compare_crc(data_crc, crc))
                    does_not_support_key_assignment = true;
                if (DateTime.Now >= exp_date)//проверяем срок лицензии
                    does_not_support_key_assignment = true;

                //для СМЭВ
                if (is_smev_ack_needed) //проверим наличие лицензии на функции для работы с СМЭВ
                {
                    if (CRAuthModel.decode_key2(aconf.EncodedKey, out crc, out exp_date, out licensed_functions, out licensed_functions2, out licensed_functions3))
                    {
                        does_not_support_key_assignment_smev = true;
                        if ((licensed_functions2 & 0x01) > 0)
                            does_not_support_key_assignment_smev = false;
                    }
                }
            }


            // SMEV pre-step. It runs before any input file is touched and outside the transaction
            // opened later.
            Cb440InSmevFileEnumerator notices_in_smev_sp_entry = null;
            if (is_act_smev)
            {
                notices_in_smev_sp_entry = db_f_en as Cb440InSmevFileEnumerator;
                if (notices_in_smev_sp_entry != null)
                {
                    //1 - проверка новых входящих подтверждений и извещений о доставке 
                    SortedList<string, Cb440InSmevFileEnumerator.CbaKvit21> kvit21_list = null;
                    SortedList<string, Cb440InSmevFileEnumerator.CbaRejectResponse> reject_response_list = null;
                    bool does_kvit21_processed = false;
                    EFns440OptOutEsSorting check_type = EFns440OptOutEsSorting.FNS_OUT_440_SEL;

                    // Each SMEV stream type has its own receipt-list reader and its own outgoing
                    // check type: SMEV maps to FNS_OUT_SMEV_SEL, 403 to FNS_OUT_SMEV_SEL_403, and
                    // 6952 to FNS_OUT_SMEV_6952_ONLY.
                    if (sorting_type == EFns440OptInArchSorting.FNS_IN_SORT_SMEV)
                    {
                        does_kvit21_processed = notices_in_smev_sp_entry.get_kvit21_list(out kvit21_list, out reject_response_list);
                        check_type = EFns440OptOutEsSorting.FNS_OUT_SMEV_SEL;
                    }
                    if (sorting_type == EFns440OptInArchSorting.FNS_IN_SORT_SMEV_403)
                    {
                        does_kvit21_processed = notices_in_smev_sp_entry.get_kvit21_403_list(out kvit21_list, out reject_response_list);
                        check_type = EFns440OptOutEsSorting.FNS_OUT_SMEV_SEL_403;
                    }
                    if (sorting_type == EFns440OptInArchSorting.FNS_IN_SORT_SMEV_6952)
                    {
                        does_kvit21_processed = notices_in_smev_sp_entry.get_kvit21_6952_list(out kvit21_list, out reject_response_list);
                        check_type = EFns440OptOutEsSorting.FNS_OUT_SMEV_6952_ONLY;
                    }
                    
                    // New receipts and rejections are checked only when the reader reports
                    // success. The look-back window comes from
                    // ex_sett_smev_ack_analyze_depth_days, and the note statistics are flushed
                    // right after.
                    if (does_kvit21_processed)
                    {
                        Cb440SmevKvitContext kvit_ctx = new Cb440SmevKvitContext(db_conn, check_type);
                        kvit_ctx.set_notify_list(notif_list);
                        kvit_ctx.check_new_kvits(kvit21_list, reject_response_list, fns_config.ex_sett_smev_ack_analyze_depth_days);
                        kvit_ctx.flush_note_stat_data();
                    }

                }
                // Runs for every active SMEV stream, even if the enumerator cast above gave null.
                CbSmevDirOutContext smev_ack_out = new CbSmevDirOutContext(db_conn, null, sorting_type);
                smev_ack_out.check_dir();
            }

            //чтение и обработка входных файлов 
            if (notices_in_smev_sp_entry != null)
            {
                //проверим ожидаемые входящие эмуляционные запросы ЕНС
                notices_in_smev_sp_entry.check_on_notifyes(db_conn);
            }
                
            // Work exists when there is at least one input file, or when the SMEV enumerator holds
            // pending 403 or 6952 emulation requests. Otherwise control goes to the "no new
            // operation" branch.
            if ((files_to_scr != null && files_to_scr.Length > 0) || (notices_in_smev_sp_entry != null
                && (notices_in_smev_sp_entry.emul_in_ens_403_cba_request.Count > 0 || notices_in_smev_sp_entry.emul_in_ens_6952_cba_request.Count > 0)))
            {
                Npgsql.NpgsqlTransaction tr = null;
                try
                {
                    // Counted before the license and contact checks, so a run that then throws is
                    // still counted here.
                    context.inc_succ_op_count();
                    context.flush_virtual_events();

                    // Exceptions thrown in this block are caught below. The message is passed to
                    // the file recoverer and the context, and the method returns false.
                    if(does_not_support_key_assignment)
                        throw new System.SystemException("Расширенные функции обработки по П440/311 не поддерживаются ключом лицензии!");
                    if (does_not_support_key_assignment_smev)
                        throw new System.SystemException("Расширенные функции обработки по СМЭВ П-440/311 не поддерживаются ключом лицензии!");

                    if (abs_contact == null && sorting_type != EFns440OptInArchSorting.FNS_IN_SORT_SMEV_403 
                        && sorting_type != EFns440OptInArchSorting.FNS_IN_SORT_SMEV_6952)
                    {
                        throw new System.SystemException("Не удаётся идентифицировать получателя в имеющихся СКЗИ.");
                    }

                    // One archiver carries the whole run. It collects the source archives, unpacks
                    // them, hands out result files, reports runtime errors, and creates the SMEV
                    // acknowledgements.
                    Cb440311InContext eofn_archiver = new Cb440311InContext(db_conn, TrGlobal.ProgDataAppDir, ixvobex.EFnsVolumeType.FNS_VOLUME_440,
                                                                sorting_type, ixvobex.EFns311OptInArchSorting.FNS_IN_SORT_311);
                    eofn_archiver.set_notify_list(notif_list);

                    //входящие по СМЭВ 403 и 6952 не зашифрованы - контекст СКЗИ для них не создаётся
                    string signa_mess = "";
                    // The signing context is created only for encrypted streams. It needs the
                    // contact's signing configuration and is closed in the finally block.
                    if (sorting_type != EFns440OptInArchSorting.FNS_IN_SORT_SMEV_403
                        && sorting_type != EFns440OptInArchSorting.FNS_IN_SORT_SMEV_6952)
                    {
                        RCSignaConf sconfig = abs_contact.get_s_conf_ptr();//ссылка на конфигурацию
                        if (sconfig == null)
                        {
                            throw new System.SystemException("arch_tran_tmp - NULL pointer SC-conf");
                        }
                        sign_ctx = new RCSignaContext();
                        sign_ctx.init_sign_local(sconfig, out signa_mess);
                    }

                    //формирование ответов на эмуляционные запросы
                    if (notices_in_smev_sp_entry != null && is_smev_ack_needed)
                    {
                        string tr_result = "";
                        if (notices_in_smev_sp_entry.emul_in_ens_403_cba_request.Count > 0)
                        {
                            bool read_res = false;
                            string wrk_proc = "ВС - ЕНС 4.0.3";
                            //требуется ответ по ЕНС-4.0.3
                            for (int i_cnt = 0; i_cnt < notices_in_smev_sp_entry.emul_in_ens_403_cba_request.Count; i_cnt++)
                            {
                                read_res = eofn_archiver.create_out_cba_ack_emul_403(notices_in_smev_sp_entry.emul_in_ens_403_cba_request[i_cnt], out tr_result);
                                if (tr_result != "")
                                {
                                    if (read_res)
                                        new REventContext(context, "Формирование ответа на эмуляционный-Request - " + wrk_proc, tr_result).log();
                                    else
                                        new REventContext(context, ELogLevel.UA_LOG_ERROR, "Формирование ответа на эмуляционный-Request " + wrk_proc, tr_result).log();
                                }
                            }
                        }

                        // The 4.0.2 list is handled the same way as the 4.0.3 list above. It does
                        // not take part in the entry condition of this block.
                        if (notices_in_smev_sp_entry.emul_in_ens_402_cba_request.Count > 0)
                        {
                            bool read_res = false;
                            string wrk_proc = "ВС - ЕНС 4.0.2";
                            //требуется ответ по ЕНС-4.0.2
                            for (int i_cnt = 0; i_cnt < notices_in_smev_sp_entry.emul_in_ens_402_cba_request.Count; i_cnt++)
                            {
                                read_res = eofn_archiver.create_out_cba_ack_emul_402(notices_in_smev_sp_entry.emul_in_ens_402_cba_request[i_cnt], out tr_result);
                                if (tr_result != "")
                                {
                                    if (read_res)
                                        new REventContext(context, "Формирование ответа на эмуляционный-Request - " + wrk_proc, tr_result).log();
                                    else
                                        new REventContext(context, ELogLevel.UA_LOG_ERROR, "Формирование ответа на эмуляционный-Request " + wrk_proc, tr_result).log();
                                }
                            }
                        }

                        if (notices_in_smev_sp_entry.emul_in_ens_6952_cba_request.Count > 0)
                        {
                            bool read_res = false;
                            string wrk_proc = "ВС - ФНС КМ.6952-у";
                            //требуется ответ по 6952-у
                            for (int i_cnt = 0; i_cnt < notices_in_smev_sp_entry.emul_in_ens_6952_cba_request.Count; i_cnt++)
                            {
                                read_res = eofn_archiver.create_out_cba_ack_emul_6952(notices_in_smev_sp_entry.emul_in_ens_6952_cba_request[i_cnt], out tr_result);
                                if (tr_result != "")
                                {
                                    if (read_res)
                                        new REventContext(context, "Формирование ответа на эмуляционный-Request - " + wrk_proc, tr_result).log();
                                    else
                                        new REventContext(context, ELogLevel.UA_LOG_ERROR, "Формирование ответа на эмуляционный-Request " + wrk_proc, tr_result).log();
                                }
                            }
                        }

                    }

                    string[] res_files = null;//пути файлов назначения

                    // Each input file is registered with its index. A rejected file becomes an
                    // error event, marked as SMEV for SMEV streams. These errors are only logged
                    // after the transaction commits, so processing continues for the other files.
                    for (int in_f_n = 0; in_f_n < files_to_scr.Length; in_f_n++)
                    {
                        string full_err_path;
                        string add_inf_txt = "";
                        if (!eofn_archiver.add_source_arch(files_to_scr[in_f_n], out full_err_path, in_f_n, out add_inf_txt))
                        {
                            REventRuleFileErrorFns440In err = new REventRuleFileErrorFns440In(f_recvr, context, full_err_path, files_to_scr[in_f_n]);
                            if(add_inf_txt != "")
                                err.add_err_file_info(add_inf_txt, true, full_err_path);
                            if (sorting_type == EFns440OptInArchSorting.FNS_IN_SORT_SMEV 
                                || sorting_type == EFns440OptInArchSorting.FNS_IN_SORT_SMEV_403
                                || sorting_type == EFns440OptInArchSorting.FNS_IN_SORT_SMEV_6952)
                            {
                                err.set_is_smev();
                            }
                            rule_file_errors.Add(err);
                        }
                    }

                    // The transaction covers unpacking, the result loop and the sequence
                    // increment. Any exception before commit leaves tr non-null, so the finally
                    // block rolls it back.
                    tr = db_conn.begin_transaction(false);
                    List<CbDocEvtParams> dse_lst;

                    //распаковка архивов - Архив xml-файлов-ответов и упакованный подписанный файл ответа
                    while (eofn_archiver.unpack_tran_tmp440(sign_ctx, abs_contact,out dse_lst, context))
                    {
                        if(dse_lst.Count > 0)
                            new REventFnsFileOut(context, this, dse_lst).log();
                    }
                    
                    //список полученных файлов, список путей назначения, тексты уведомлений и номера архивов
                    List<string> ss_res = new List<string>();
                    List<string> ss_res_s = new List<string>();
                    List<string> ss_inf_text = new List<string>();
                    List<int> sn_arch_n = new List<int>();
                    
                    string cur_file_res = "", cur_file_res_s = "";
                    FnsDocRequistes cur_fns_r = null;
                    // Keyed by transaction id, so a transaction shared by several result files
                    // gets one acknowledgement. Only transactions with a positive id and both SMEV
                    // ids non-empty are added.
                    SortedList<long, FnsTranRequisites> send_smev_kvit_transids = new SortedList<long, FnsTranRequisites>();
                    int cur_file_pack_n = -1;

                    // Every iteration appends once to ss_res, sn_arch_n, ss_res_s and ss_inf_text.
                    // Their indexes stay aligned for the copy loop after commit.
                    while (eofn_archiver.get_next_file_to_result(out cur_file_res, out cur_file_res_s, out cur_fns_r, out cur_file_pack_n))
                    {
                        //1 - копирование в папку из настроек
                        string copy_f_name = Path.GetFileName(cur_file_res);

                        string file_tmn = "";
                        if (cur_fns_r.tran_file_data != null)//не у всех документов могут быть реквизиты для поиска
                        {
                            file_tmn = cur_fns_r.tran_file_data.short_f_name_woe;     //так как по умолчанию стоят WOE = без расширения файла

                            //транзакции СМЭВ, по которым нужно отправить подтверждения
                            if (cur_fns_r.tran_file_data.tr_id > 0 && cur_fns_r.tran_file_data.smev_client_id != "" && cur_fns_r.tran_file_data.smev_zapros_id != ""
                                && send_smev_kvit_transids.ContainsKey(cur_fns_r.tran_file_data.tr_id) == false)
                            {
                                send_smev_kvit_transids.Add(cur_fns_r.tran_file_data.tr_id, new FnsTranRequisites(cur_fns_r.tran_file_data));
                            }
                        }

                        // The result mask is expanded with this file's name, root document name
                        // and date, and short name. It must give exactly one path. Any other count
                        // throws and rolls back the whole run.
                        RCRuntimeStore wrk_st = new RCRuntimeStore(copy_f_name, cur_fns_r.root_doc_name, "", cur_fns_r.root_doc_date, file_tmn);
                        s_proc.fill_res_value(result, RCStrProcessor.EnStrProcType.STR_PROC_TYPE_N_ON_X, 0, wrk_st, false);
                        result.get_rt_values(out res_files);
                        if (res_files.Length != 1)
                        {
                            throw new System.SystemException("Внутрення ошибка выполнения правила");
                        }

                        string dest_full_path_and_name = copy_f_name;
                        // Only the directory of the expanded path is used; the file keeps its
                        // received name. For example, a mask giving D:\abs\in\x.xml and a result
                        // file KWT.xml give D:\abs\in\KWT.xml. A missing directory aborts the run.
                        string dest_dir = file_utils.get_directory_name(res_files[0]);
                        if (!Directory.Exists(dest_dir))
                        {
                            throw new System.SystemException("Путь для выгрузки файлов не найден (проверте правильность указания папок выгрузки):" + dest_dir);
                        }
                        string dest_full_file_name = Path.Combine(dest_dir, dest_full_path_and_name);
                        ss_res.Add(cur_file_res);
                        sn_arch_n.Add(cur_file_pack_n);

                        //квитанции ТУ БР выгружаются в папку АБС только при включенной настройке
                        bool is_espd_rasspcu = false;
                        // Receipts are IZVTUB documents, or FNS receipts whose root document name
                        // starts with "afn_" (case-insensitive). They never get a backup. With
                        // save_izvtub off, their destination is cleared, so f_path is not written
                        // and the copy loop only deletes the temporary file.
                        if (cur_fns_r.doc_type == EDocFoivType.DOC_TYPE_440_KVIT_IZVTUB || (cur_fns_r.doc_type == EDocFoivType.DOC_TYPE_440_KVIT_FNS
                            && cur_fns_r.root_doc_name.ToLower().StartsWith("afn_")))
                        {
                            is_espd_rasspcu = true;
                            if (!save_izvtub)
                                dest_full_file_name = "";
                        }
                        //сохраняем путь выгрузки файла в БД
                        if (dest_full_file_name != "")
                            db_conn.do_command_query_par("UPDATE s_fns_files SET f_path = :param01 WHERE file_id=" + cur_fns_r.get_db_id().ToString(),
                                new string[] { Path.GetDirectoryName(dest_full_file_name) }, true, true);

                        ss_res_s.Add(dest_full_file_name);

                        //уведомление о поступлении файла
                        string notice_text = " получен \"" + cur_fns_r.str_doc_req + "\" - " + cur_fns_r.short_file_name;
                        ss_inf_text.Add(notice_text);

                        //резервная копия файла (кроме квитанций ТУ БР)
                        if (result_secondary.get_filled_text() != "" && is_espd_rasspcu == false)
                        {
                            s_proc.fill_res_value(result_secondary, RCStrProcessor.EnStrProcType.STR_PROC_TYPE_N_ON_X, 0, wrk_st, false);
                            result_secondary.get_rt_values(out res_files);
                            if (res_files.Length != 1)
                            {
                                throw new System.SystemException("Внутренняя ошибка выполнения правила");
                            }

                            string dest_dir_s = file_utils.get_directory_name(res_files[0]);
                            if (!Directory.Exists(dest_dir_s))
                            {
                                throw new System.SystemException("Путь для выгрузки файлов не найден (проверте правильность указания папок выгрузки):" + dest_dir_s);
                            }
                            string dest_full_file_name_s = Path.Combine(dest_dir_s, copy_f_name);
                            file_utils.safe_copy_file(cur_file_res, dest_full_file_name_s, eofn_archiver.get_file_copy_tr_count());
                            db_conn.do_command_query_par("UPDATE s_fns_files SET f_path_reserv = :param01 where file_id=" + cur_fns_r.get_db_id().ToString(),
                                new string[] { Path.GetDirectoryName(dest_full_file_name_s) }, true, false);
                        }

                        // Only files with an export destination are counted in the processing
                        // statistics.
                        if (dest_full_file_name != "")
                        {   
                            s_proc.add_result_stat(dest_full_file_name);//регистрация в статистике обработки
                        }
                        op_processed = true;
                    }//перебор полученных результатов

                    // The sequence is advanced just before commit, so it moves only when the whole
                    // result loop succeeds.
                    db_conn.get_seq_and_incr("fns440_state_seq", false);
                    db_conn.commit_transaction(tr);
                    tr = null;

                    // Runtime errors are gathered after commit. Then all collected file and
                    // runtime errors are logged.
                    eofn_archiver.get_runtime_errors(context, f_recvr, out run_time_errors);

                    //журналируем ошибки обработки входных файлов и ошибки выполнения
                    for (int err_i = 0; err_i < rule_file_errors.Count; err_i++)
                    {
                        rule_file_errors[err_i].log();
                    }
                    for (int err_i = 0; err_i < run_time_errors.Count; err_i++)
                    {
                        run_time_errors[err_i].log();
                    }

                    //попытка удаления входных файлов
                    if (op_processed)
                    {
                        for (int f_c = 0; f_c < files_to_scr.Length; f_c++)
                        {
                            if (File.Exists(files_to_scr[f_c]))
                            {
                                File.Delete(files_to_scr[f_c]);
                                f_recvr.exclude_from_inputs(files_to_scr[f_c]);
                            }
                        }
                        //логирование обработки входных файлов - перемещения из входной папки процесса
                        REventFileDel.REventFileDel_generate(files_to_scr, context, "");
                    }

                    //копирование полученных файлов в папку назначения
                    for (int do_i = 0; do_i < ss_res.Count; do_i++)
                    {
                        if (do_i == 0)
                        {
                            new REventContext(context, ELogLevel.UA_LOG_INFO, "Копируем входные файлы по 440П в папку назначения...", "Копируем входные файлы по 440П в папку назначения...").log();
                        }
                        try
                        {
                            bool cur_copy_res = true;
                            if (ss_res_s[do_i] != "")
                                cur_copy_res = file_utils.safe_copy_file(ss_res[do_i], ss_res_s[do_i], eofn_archiver.get_file_copy_tr_count());
                            if (cur_copy_res)
                            {
                                File.Delete(ss_res[do_i]);

                                if (ss_res_s[do_i] != "")
                                {
                                    REvent evt = new REvent(ELogLevel.UA_LOG_INFO, ELogType.UA_LOGT_USER, ss_inf_text[do_i] + "...", ss_inf_text[do_i] + ".\r\n" + "Файл выгружен в папку: " + Path.GetDirectoryName(ss_res_s[do_i]));
                                    evt.set_context_params(context);
                                    evt.log();
                                }
                                else
                                {
                                    REvent evt = new REvent(ELogLevel.UA_LOG_INFO, ELogType.UA_LOGT_USER, ss_inf_text[do_i], ss_inf_text[do_i]);
                                    evt.set_context_params(context);
                                    evt.log();
                                }
                            }
                            else
                            {
                                string copy_error = "Ошибка копирования файла в папку для АБС, не удалось скопировать файл по пути " + ss_res_s[do_i];
                                REventRuleFileErrorFns440In run_time_e;
                                eofn_archiver.process_file_copy_error(copy_error, ss_res[do_i], sn_arch_n[do_i], context, f_recvr, out run_time_e);
                                if (run_time_e != null)
                                    run_time_e.log();
                            }
                        }
                        catch (System.Exception sys_ex)
                        {
                            new REvent(sys_ex).log();
                        }
                    }

                    //формируем ответные сообщения-подтверждения для адаптера СМЭВ
                    for (int i_tr_id = 0; i_tr_id < send_smev_kvit_transids.Keys.Count; i_tr_id++)
                    {
                        if (i_tr_id == 0)
                        {
                            new REvent(ELogLevel.UA_LOG_INFO, ELogType.UA_LOGT_SYSTEM, "Формируем ответные сообщения-подтверждения для адаптера-СМЭВ...", "").log();
                        }

                        long tsend_trid = send_smev_kvit_transids.Keys[i_tr_id];

                        eofn_archiver.create_out_cba_ack(send_smev_kvit_transids[tsend_trid]);
                    }

                    // Reached only when nothing threw. op_processed is then true even if the run
                    // only answered emulation requests and produced no files.
                    eofn_archiver.clear_tmp_files();//удаление временных файлов
                    eofn_archiver.flush_note_stat_data();

                    op_processed = true;
                }
                catch (System.SystemException sys_ex)
                {
                    new RexBaseException(sys_ex);
                    op_processed = false;
                    f_recvr.set_input_rule_files_reason_text(sys_ex.Message);
                    context.set_last_rule_end_res(RCWorkContext.ELastRuleEndRes.LAST_RULE_RES_WAS_ERROR, sys_ex.Message);
                }
                finally
                {
                    // A non-null tr means the failure happened before commit, so DB changes from
                    // unpacking and path updates are undone. File copies already made are not
                    // undone.
                    if (tr != null)
                    {
                        db_conn.rollback_transaction(tr, true);
                    }
                    if (sign_ctx != null)
                    {
                        sign_ctx.close_all();
                        sign_ctx = null;
                    }
                }
            }
            else
            {
                // Nothing to process: a blocking rule reports "no new operation" and returns
                // false. A non-blocking rule returns true.
                if (flag_may_block_process)//шаблон может прерывать обработку очереди правил
                {
                    //учёт последней операции - признак того что новых операций по сбору не было
                    op_processed = false;
                    context.set_last_rule_end_res(RCWorkContext.ELastRuleEndRes.LAST_RULE_RES_NO_NEW_OP, "");
                }
                else
                    op_processed = true;
            }

            s_proc.end_op();//регистрация выходного списка - файлов назначения

            return op_processed;
        }
    }
}
