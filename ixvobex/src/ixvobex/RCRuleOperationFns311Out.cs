/*
 * Builds outgoing transport archives from source documents under a rule operation with several
 * send modes, and keeps the operation's own settings. The constructor and post_load_xml set up six
 * input descriptors plus a result mask and a backup mask. init_controls and
 * save_from_controls_childs move those settings to and from an edit form. pack_to_xml and
 * load_from_xml store them as XML. try_run picks a work mode, checks the licence key, and hands
 * the files to a Cb311OutContext. It packs archives inside one database transaction, then copies
 * results out and handles pending etalon or resend requests.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Xml;
using System.IO;


namespace ixvobex
{
// rule operation
// Обработка файлов 311 на отправку
    class RCRuleOperationFns311Out : RCRuleOperationBase
    {
        /// <summary>
        /// Four checkbox flags (form slots 7 to 10) that narrow the send mode. try_run maps each
        /// set flag to a work mode. save_from_controls_childs accepts at most one of them, and only
        /// when the mode parameter is "СВК". They are copied in create_copy and stored as
        /// True/False text in the XML.
        /// </summary>
        private bool mode_c;
        private bool mode_d;
        private bool mode_1;
        private bool mode_2;

        /// <summary>
        /// Sets up the full six-slot parameter layout. post_load_xml rebuilds the same layout for
        /// stored rules that have fewer slots, so both places must stay in step when a slot
        /// changes.
        /// </summary>
        public RCRuleOperationFns311Out()
        {
            // constructor
            op_name_idx = 23;

            // Help text shown for the operation. Its parameter numbers are one-based, while the
            // input_params indexes below are zero-based: "параметр 4" is input_params[3].
            op_info = "FNS311_OUT\r\n - обработка файлов по 311-П на отправку\r\n" +
                "Входные параметры:\r\n параметр 1 - список файлов.\r\n    Тип:Файловый, список.\r\n" +
                " параметр 2 - получатель СКЗИ-абонент (ФНС).\r\n    Тип:Контакт\r\n" +
                " параметр 3 - получатель (2)СКЗИ-абонент (ФCС).\r\n    Тип:Контакт\r\n" +
                " параметр 4 - код отправителя.\r\n    Тип:строковый.\r\n" +
                " параметр 5 (опционально) - получатель (3)СКЗИ-абонент (ФCС).\r\n    Тип:Контакт\r\n" +
                " параметр 6 - режим отправки.\r\n    Тип:Контакт\r\n" +
                "Результат:\r\n    Тип:Файловый, список.\r\n  путь назначения. задаётся\r\n  через <RES_NAME>,<RES_EXT>";

            // Slot order matters everywhere. try_run reads [0] as the file list, [1], [2] and [4]
            // as recipient contacts, [3] as the sender code and [5] as the mode string.
            input_params = new RCOpArgDescriptor[6];
            input_params[0] = new RCOpArgDescriptor();
            input_params[0].arg_info = "входной список файлов. (маска)";
            input_params[0].arg_name = "Входной список файлов";
            input_params[0].arg_type = RCOpArgType.OP_ARG_TYPE_FILE;
            input_params[0].is_file_type = true;
            input_params[0].is_list = true;

            input_params[1] = new RCOpArgDescriptor();
            input_params[1].arg_info = "абонент-получатель для шифрования";
            input_params[1].arg_name = "абонент-получатель для шифрования";
            input_params[1].arg_type = RCOpArgType.OP_ARG_TYPE_AB_CRYPT;
            input_params[1].is_file_type = false;
            input_params[1].is_list = false;

            input_params[2] = new RCOpArgDescriptor();
            input_params[2].arg_info = "абонент-получатель 2 для шифрования (используется только для тр.файлов 1 типа)";
            input_params[2].arg_name = "абонент-получатель 2 для шифрования";
            input_params[2].arg_type = RCOpArgType.OP_ARG_TYPE_AB_CRYPT;
            input_params[2].is_file_type = false;
            input_params[2].is_list = false;

            input_params[3] = new RCOpArgDescriptor();
            input_params[3].arg_info = "код отправителя (5 цифр, 5-9 разряды БИК банка)";
            input_params[3].arg_name = "код отправителя";
            input_params[3].arg_type = RCOpArgType.OP_ARG_TYPE_STRING;
            input_params[3].is_file_type = false;
            input_params[3].is_list = false;

            input_params[4] = new RCOpArgDescriptor();
            input_params[4].arg_info = "абонент-получатель 2 (временный-дополнительный) для шифрования";
            input_params[4].arg_name = "абонент-получатель 2 (временный-дополнительный) для шифрования";
            input_params[4].arg_type = RCOpArgType.OP_ARG_TYPE_AB_CRYPT;
            input_params[4].is_file_type = false;
            input_params[4].is_list = false;

            input_params[5] = new RCOpArgDescriptor();
            input_params[5].arg_info = "режим";
            input_params[5].arg_name = "режим";
            input_params[5].arg_type = RCOpArgType.OP_ARG_TYPE_STRING;
            input_params[5].is_file_type = false;
            input_params[5].is_list = false;
            // The mode slot defaults to "СВК". Every check against that string in
            // save_from_controls_childs and try_run treats this default as the non-СМЭВ path.
            input_params[5].fill_param_value("СВК");

            // Output path mask. try_run expects it to expand to exactly one path and throws
            // otherwise.
            result = new RCOpArgDescriptor();
            result.arg_info = "маска пути файлов назначения";
            result.arg_name = "маска пути файлов назначения - задайте маску пути для конечных файлов отправки";
            result.arg_type = RCOpArgType.OP_ARG_TYPE_FILE;
            result.is_list = true;

            // Optional backup mask. When its filled text is empty, try_run skips copying source
            // documents before they are packed.
            result_secondary = new RCOpArgDescriptor();
            result_secondary.arg_info = "бэкап исходных файлов, маска пути файлов";
            result_secondary.arg_name = "бэкап исходных файлов, маска пути для сохранения файлов перед упаковкой в тр.архивы";
            result_secondary.arg_type = RCOpArgType.OP_ARG_TYPE_FILE;
            result_secondary.is_list = true;

            // Both flags start true here and are read back from XML in load_from_xml. try_run
            // reads the fields directly, not through the overrides below.
            flag_in_files_removed = true;
            flag_may_block_process = true;
        }

        /// <summary>
        /// Pads a loaded input_params array up to six slots so that try_run and init_controls can
        /// index [4] and [5]. For example, four stored descriptors become six: [0..3] are copied,
        /// [4] becomes an empty contact slot and [5] a mode slot set to "СВК". Five stored
        /// descriptors keep [0..4] and gain only [5]. An array of six or more is left as is.
        /// </summary>
        public override void post_load_xml()
        {
            // хак для обратной совместимости
            int c_input_params = input_params.Length;

            // The outer check and the inner one at the second branch repeat the same test. Only
            // the fewer-than-five case needs a different path, and it returns early.
            if (c_input_params < 6)
            { // доработка режимов отправки через СМЭВ
                if (c_input_params < 5)
                {
                    RCOpArgDescriptor[] input_params_new;
                    input_params_new = new RCOpArgDescriptor[6];

                    // Copies indexes 0 to 3 unchanged and builds fresh descriptors for 4 and 5,
                    // matching the constructor's definitions.
                    for (int i1 = 0; i1 < 6; i1++)
                    {
                        if (i1 < 4)
                        {
                            input_params_new[i1] = input_params[i1];
                            continue;
                        }

                        if (i1 == 4)
                        {
                            // доработка исключения дефолтного 2-го получателя при формировании тр.файлов 1-типа
                            input_params_new[4] = new RCOpArgDescriptor();
                            input_params_new[4].arg_info = "абонент-получатель 2 (временный-дополнительный) для шифрования";
                            input_params_new[4].arg_name = "абонент-получатель 2 (временный-дополнительный) для шифрования";
                            input_params_new[4].arg_type = RCOpArgType.OP_ARG_TYPE_AB_CRYPT;
                            input_params_new[4].is_file_type = false;
                            input_params_new[4].is_list = false;

                            continue;
                        }

                        if (i1 == 5)
                        {
                            input_params_new[5] = new RCOpArgDescriptor();
                            input_params_new[5].arg_info = "режим";
                            input_params_new[5].arg_name = "режим";
                            input_params_new[5].arg_type = RCOpArgType.OP_ARG_TYPE_STRING;
                            input_params_new[5].is_file_type = false;
                            input_params_new[5].is_list = false;
                            input_params_new[5].fill_param_value("СВК");

                            continue;
                        }
                    }

                    // Replaces the whole array, so descriptors loaded from XML keep their
                    // positions and only the new tail slots are defaults.
                    input_params = input_params_new;
                    return;
                }

                // Reached only when exactly five descriptors were stored. The contact in slot 4 is
                // kept and only the mode slot is appended.
                if (c_input_params < 6)
                {
                    RCOpArgDescriptor[] input_params_new;
                    input_params_new = new RCOpArgDescriptor[6];

                    for (int i1 = 0; i1 < 6; i1++)
                    {
                        if (i1 < 5)
                        {
                            input_params_new[i1] = input_params[i1];
                            continue;
                        }

                        if (i1 == 5)
                        {
                            input_params_new[5] = new RCOpArgDescriptor();
                            input_params_new[5].arg_info = "режим";
                            input_params_new[5].arg_name = "режим";
                            input_params_new[5].arg_type = RCOpArgType.OP_ARG_TYPE_STRING;
                            input_params_new[5].is_file_type = false;
                            input_params_new[5].is_list = false;
                            input_params_new[5].fill_param_value("СВК");
                            continue;
                        }
                    }

                    input_params = input_params_new;
                    return;
                }
            }
        }


        /// <summary>
        /// Returns a constant false whatever the stored flag_may_block_process holds.
        /// </summary>
        public override bool is_RO_flag_may_block_process()
        {
            return false;
        }

        /// <summary>
        /// Returns a constant false whatever the stored flag_in_files_removed holds.
        /// </summary>
        public override bool is_RO_flag_in_files_removed()
        {
            return false;
        }



        /// <summary>
        /// Builds a fresh instance and then overwrites the base-class settings from this one. The
        /// four mode flags live only in this class, so they must be copied here by hand.
        /// </summary>
        public override RCRuleOperationBase create_copy()
        {
            RCRuleOperationFns311Out op_base_new = new RCRuleOperationFns311Out();

            // copy params from base class
            op_base_new.copy_base_class_params_from(this);

            op_base_new.mode_c = mode_c;
            op_base_new.mode_d = mode_d;
            op_base_new.mode_1 = mode_1;
            op_base_new.mode_2 = mode_2;

            return op_base_new;
        }

        /// <summary>
        /// Reports that try_run may be called with is_background_mode true. In that case input
        /// values are not filled from the processor and the file list is cleared.
        /// </summary>
        public override bool is_background_mode_supported()
        {
            return true;
        }

        /// <summary>
        /// Form slot numbers are fixed and must match those read back in save_from_controls_childs.
        /// Slots 1 to 5 hold parameters 0 to 4, checkboxes sit in 7 to 10, and the mode parameter
        /// sits in slot 6.
        /// </summary>
        public override void init_controls(CFormRuleOpEdit op_form)
        {
            op_form.Text = this.get_sdt_form_capture(op_form.op_n_pos);
            op_form.init_base_geometry(0);
            op_form.fill_extra_params_panel();
            op_form.fill_input_agr_ctrl(input_params[0], 1);
            op_form.fill_input_agr_ctrl(input_params[1], 2);
            op_form.fill_input_agr_ctrl(input_params[2], 3);
            op_form.fill_input_agr_ctrl(input_params[3], 4);
            // The extra true argument is passed only for the optional slot 4 contact.
            op_form.fill_input_agr_ctrl(input_params[4], 5, true);

            // Checkbox captions mark each flag as limiting the run to one archive name prefix (C*,
            // D*, AN*, BN*).
            op_form.fill_input_cb(7, "Только для арх.C*(тип 3-ПФР п-п 2.7 361-п)", mode_c);
            op_form.fill_input_cb(8, "Только для арх.D*(тип 4-ФСС п-п 2.7 361-п)", mode_d);
            op_form.fill_input_cb(9, "Только для арх.AN*(тип 1)", mode_1);
            op_form.fill_input_cb(10, "Только для арх.BN*(тип 2)", mode_2);
            // The mode slot gets its choices from
            // FnsWorkFlow.enum_ens_311_out_es_sorting_str_list, so it is edited as a pick list.
            op_form.fill_input_agr_ctrl(input_params[5], 6, false,
                false, false, FnsWorkFlow.enum_ens_311_out_es_sorting_str_list());

            op_form.fill_result_panel(result);
            op_form.fill_result_secondary_panel(result_secondary);
        }

        /// <summary>
        /// Reads the checkboxes into the fields first, then validates. Each failed check shows a
        /// message and returns false, so the caller can keep the form open. The flags already hold
        /// the new checkbox values even when validation fails.
        /// </summary>
        public override bool save_from_controls_childs(CFormRuleOpEdit op_form, byte func1, byte func2, byte func3, PsDb db_conn, RCRule p_rule)
        {
            op_form.get_input_cb(7, ref mode_c);
            op_form.get_input_cb(8, ref mode_d);
            op_form.get_input_cb(9, ref mode_1);
            op_form.get_input_cb(10, ref mode_2);

            // The chosen mode string decides which sender code length is valid and whether mode
            // flags may be set.
            string sorting_mode = input_params[5].get_filled_text();

            // With mode "СВК" the sender code must be exactly 5 characters. Any other mode
            // requires exactly 4, so "12345" passes only in "СВК" mode and "1234" only in the
            // others. Only the length is checked, not the characters.
            if (input_params[3].get_filled_text().Length != 5 &&
                sorting_mode == "СВК")
            {
                base_utils.ShowErrorMessage(
  "код отправителя ( 5-9 разряды БИК) - должен быть из 5 цифр!", "");
                return false;
            }

            if (input_params[3].get_filled_text().Length != 4 &&
                sorting_mode != "СВК")
            {
                base_utils.ShowErrorMessage(
  "код отправителя  - должен быть из 4 цифр (рег номер банка в соотв. с КГРКО)!", "");
                return false;
            }

            string er_txt;

            // Requires the input mask to carry a delay of at least 10 seconds, as in the example
            // text of the message.
            if (!op_form.check_delay_input_mask(10, out er_txt))
            {
                base_utils.ShowErrorMessage(
  "В маске пути входных файлов необходимо задать задержку не менее 10 сек.\r\nНапример: C\\temp\\* << 10 sec", "");
                return false;
            }

            // Counts the set flags. For example, mode_c and mode_1 both set gives c_flag = 2 and
            // fails the second check, while any single flag fails the first check unless the mode
            // is "СВК".
            int c_flag = 0;

            if (mode_c) c_flag++;
            if (mode_d) c_flag++;
            if (mode_1) c_flag++;
            if (mode_2) c_flag++;

            if (c_flag > 0 && sorting_mode != "СВК")
            {
                base_utils.ShowErrorMessage("В режиме СМЭВ нельзя ставить флаги режима отправки СВК!", "");
                return false;
            }

            if (c_flag > 1)
            {
                base_utils.ShowErrorMessage("Нельзя задействовать одновременно разные под-режимы отправки.", "");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Writes a root element named by get_real_type_name. Bool fields are written through
        /// bool.ToString, giving "True" or "False", which is what load_from_xml compares against.
        /// hash_mode is only passed on to the descriptors.
        /// </summary>
        public override string pack_to_xml(bool hash_mode = false)
        {
            string xml_implementation = "";

            xml_implementation = "<" + this.get_real_type_name() + ">\r\n";

            xml_implementation += "<flag_in_files_removed>" +
                flag_in_files_removed.ToString() +
             "</flag_in_files_removed>\r\n";

            xml_implementation += "<flag_may_block_process>" +
                flag_may_block_process.ToString() +
             "</flag_may_block_process>\r\n";

            xml_implementation += "<mode_c>" +
                mode_c.ToString() +
             "</mode_c>\r\n";

            xml_implementation += "<mode_d>" +
                 mode_d.ToString() +
              "</mode_d>\r\n";

            xml_implementation += "<mode_1>" +
                mode_1.ToString() +
             "</mode_1>\r\n";

            xml_implementation += "<mode_2>" +
                mode_2.ToString() +
             "</mode_2>\r\n";


            // input_params
            if (input_params != null)
            {
                // Descriptors are written in array order. load_from_xml appends them in document
                // order, so indexes survive a round trip.
                for (int i0 = 0; i0 < input_params.Length; i0++)
                {
                    xml_implementation += input_params[i0].pack_to_xml("input_params", hash_mode);
                    xml_implementation += "\r\n";
                }
            }

            // Each descriptor is tagged with a field name ("input_params", "result",
            // "result_secondary"). That tag is how load_from_xml tells them apart.
            if (result != null)
            {
                xml_implementation += result.pack_to_xml("result", hash_mode);
                xml_implementation += "\r\n";
            }
            if (result_secondary != null)
            {
                xml_implementation += result_secondary.pack_to_xml("result_secondary", hash_mode);
                xml_implementation += "\r\n";
            }



            // The closing tag uses the same type name, so a derived type's XML stays
            // self-consistent.
            xml_implementation += "</" + this.get_real_type_name() + ">\r\n";
            return xml_implementation;
        }

        /// <summary>
        /// Parses XML made by pack_to_xml. Any text other than "True" loads a flag as false, and
        /// elements with unknown names are ignored.
        /// </summary>
        public override void load_from_xml(string xml_str)
        {
            // input_params and result are cleared first, so an empty string leaves them null.
            // result_secondary is not cleared and keeps the constructor's descriptor.
            this.input_params = null;
            this.result = null;

            if (xml_str.Trim() == "")
                return;

            XmlDocument doc = new XmlDocument();
            StringReader strrdr = new StringReader(xml_str);

            doc.Load(strrdr);
            // Looks the root up by the runtime type name. If it is absent, the method returns with
            // the fields still cleared.
            XmlNode root_node = doc.GetElementsByTagName(this.get_real_type_name())[0];

            XmlElement elem = null;

            if (root_node == null)
                return;

            // Walks the direct children of the root only. Nested elements are handled inside the
            // RCOpArgDescriptor constructor, which gets the child's OuterXml.
            for (int i_p = 0; i_p < root_node.ChildNodes.Count; i_p++)
            {
                // The cast assumes every child node is an element.
                elem = (XmlElement)root_node.ChildNodes[i_p];
                if (elem.Name == "flag_in_files_removed")
                {
                    this.flag_in_files_removed = (elem.InnerText == "True");
                }
                if (elem.Name == "flag_may_block_process")
                {
                    this.flag_may_block_process = (elem.InnerText == "True");
                }

                if (elem.Name == "mode_c")
                {
                    mode_c = (elem.InnerText == "True");
                }

                if (elem.Name == "mode_d")
                {
                    mode_d = (elem.InnerText == "True");
                }

                if (elem.Name == "mode_1")
                {
                    mode_1 = (elem.InnerText == "True");
                }

                if (elem.Name == "mode_2")
                {
                    mode_2 = (elem.InnerText == "True");
                }


                // All descriptors share one element name and are routed by their field_name
                // attribute.
                if (elem.Name == "RCOpArgDescriptor")
                {
                    if (elem.GetAttribute("field_name") == "input_params")
                    {
                        RCOpArgDescriptor new_op_arg_descriptor = null;
                        new_op_arg_descriptor = new RCOpArgDescriptor(elem.OuterXml);

                        // Grows the array by one per descriptor, copying the old entries. This
                        // keeps XML order as index order, so the first stored descriptor becomes
                        // input_params[0].
                        if (this.input_params == null)
                        {
                            this.input_params = new RCOpArgDescriptor[1];
                            this.input_params[0] = new_op_arg_descriptor;
                        }
                        else
                        {
                            RCOpArgDescriptor[] input_args =
                                new RCOpArgDescriptor[this.input_params.Length + 1];
                            for (int i1 = 0; i1 < this.input_params.Length; i1++)
                            {
                                input_args[i1] = this.input_params[i1];
                            }
                            input_args[this.input_params.Length] = new_op_arg_descriptor;
                            this.input_params = input_args;
                        }
                    }

                    if (elem.GetAttribute("field_name") == "result")
                    {
                        this.result = new RCOpArgDescriptor(elem.OuterXml);
                    }

                    // The backup descriptor is replaced only when one already exists. After
                    // construction one always does, so the stored mask is loaded.
                    if (elem.GetAttribute("field_name") == "result_secondary")
                    {
                        if (this.result_secondary != null)
                        {
                            this.result_secondary = new RCOpArgDescriptor(elem.OuterXml);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns whether the rule step counts as successful. Every path calls
        /// s_proc.reset_for_new_op at the start and s_proc.end_op before returning, unless an
        /// exception escapes the try blocks. Files are processed when the input list is non-empty
        /// or a user request for an etalon send or resend is pending. Otherwise the result depends
        /// on flag_may_block_process.
        /// </summary>
        public override bool try_run(
            RCWorkContext context,
            RCStrProcessor s_proc,
            RCFileRecoverer f_recvr,
            bool is_background_mode)
        {
            // Picks the work mode by priority: a later match overrides an earlier one. Flag order
            // is C, D, 1, 2, and either СМЭВ mode string beats all flags. For example, mode_c plus
            // mode string "СМЭВ СФР" gives FNS311_SMEV_SFR. With no flags and mode "СВК" it stays
            // FNS311_OUT12.
            cb_workflow.FNS311OUTMODE workmode = cb_workflow.FNS311OUTMODE.FNS311_OUT12;

            if (mode_c)
                workmode = cb_workflow.FNS311OUTMODE.FNS311_OUT_C;
            if (mode_d)
                workmode = cb_workflow.FNS311OUTMODE.FNS311_OUT_D;
            if (mode_1)
                workmode = cb_workflow.FNS311OUTMODE.FNS311_OUT_1;
            if (mode_2)
                workmode = cb_workflow.FNS311OUTMODE.FNS311_OUT_2;

            // доработка режимов отправки через СМЭВ
            if (this.input_params[5].get_filled_text() == "СМЭВ ФНС")
                workmode = cb_workflow.FNS311OUTMODE.FNS311_SMEV_FNS;

            if (this.input_params[5].get_filled_text() == "СМЭВ СФР")
                workmode = cb_workflow.FNS311OUTMODE.FNS311_SMEV_SFR;

            // проверка проведена
            bool rule_ended_with_success = false;

            // Clears the processor's per-operation state before the input values are filled.
            s_proc.reset_for_new_op();

            PsDb localDbCon = context.get_db_con();

            RCfData fdata = context.get_f_data();

            List<RCNotify> notificators_messages = null;
            // Collects only the active notifiers of the FNS_311 type. They are handed to the fault
            // context and the out context below.
            fdata.get_active_notificators(out notificators_messages, RCNotifyType.NOTIFY_TYPE_FNS_311);

            RCFileEnumerator fenum = null;
            // Both configs are read before the try. A config access failure here is not caught by
            // the RexDbException handler below.
            RCSmev311Config smev_311_config = new RCLocalDbConfig(localDbCon).
                get_current_smev_311_config();

            RCFnsConfig fns_311_config = new RCLocalDbConfig(localDbCon).get_current_fns311440_config();

            // Builds the file enumerator that fill_input_runtime_values uses to enumerate the
            // inputs. СМЭВ modes use a size quantum from the СМЭВ config, picked per mode; other
            // modes take arc_fcount from the main config. If RexDbException is thrown, fenum stays
            // null and null is passed on.
            try
            {
                if (workmode == cb_workflow.FNS311OUTMODE.FNS311_SMEV_FNS
                    || workmode == cb_workflow.FNS311OUTMODE.FNS311_SMEV_SFR)
                {
                    int max_arch_size_quant = 0;
                    if (workmode == cb_workflow.FNS311OUTMODE.FNS311_SMEV_FNS)
                        max_arch_size_quant = smev_311_config.get_max_arch_size_fns_quant;
                    else if (workmode == cb_workflow.FNS311OUTMODE.FNS311_SMEV_SFR)
                        max_arch_size_quant = smev_311_config.get_max_arch_size_sfr_quant;

                    fenum = new cb_workflow.Cb311OutSmevFileEnumerator(workmode, max_arch_size_quant);
                }
                else
                {
                    fenum = new cb_workflow.Cb311OutFileEnumerator(workmode)
                    {
                        arc_fcount = fns_311_config.max_arch_size_311_quant
                    };
                }
            }
            catch (RexDbException)
            {
            }

            // заполнение переменных из input params
            if (!is_background_mode)
            {
                // In foreground mode the input descriptors get runtime values from the processor,
                // including the enumerator. In background mode only the file list is cleared, so
                // f_list comes back empty and the run relies on pending user requests.
                s_proc.fill_input_runtime_values(
              input_params, this.get_op_name(),
              flag_in_files_removed,
              flag_may_block_process,
              f_recvr,
              null,
              fenum
              , null);
            }
            else
            {
                input_params[0].clear_rt_values();
            }

            // это может быть - список файлов
            string[] f_list;
            // f_list may be null or empty. Both cases lead to the no-new-work branch unless a user
            // request is found below.
            input_params[0].get_rt_values(out f_list);

            // Despite its name, this variable holds the text of input_params[3], the sender code
            // checked in save_from_controls_childs. It is passed to arch_tran_tmp.
            string sorting_mode = input_params[3].get_filled_text();

            RCSignaContact f_scontact, f_scontact2, f_scontact3;

            // Contacts are looked up by their stored string codes and may come back null. Only
            // non-СМЭВ modes require the first two to be found. The third one, from optional slot
            // 4, may stay null.
            f_scontact = fdata.get_scontact_by_strcode(input_params[1].get_filled_text());
            f_scontact2 = fdata.get_scontact_by_strcode(input_params[2].get_filled_text());
            f_scontact3 = fdata.get_scontact_by_strcode(input_params[4].get_filled_text());

            // Each found contact caches its configuration from fdata before packing uses it.
            if (f_scontact != null)
                f_scontact.cache_s_conf(fdata);

            if (f_scontact2 != null)
                f_scontact2.cache_s_conf(fdata);

            if (f_scontact3 != null)
                f_scontact3.cache_s_conf(fdata);

            // расширенные функции доступны только при соответствующем ключе лицензии
            bool flag_ext_func_blocked = true;

            // The extended functions start blocked. With an empty stored key they stay blocked,
            // and any run that has work then throws before packing.
            RCAuthConfig ac = new RCLocalDbConfig(localDbCon).get_current_auth_config();
            if (ac.EncodedKey != "")
            {
                byte[] key_crc;
                DateTime key_end_date;
                byte key_flags = 0;

                // Unblocks only when the key decodes and the bit with value 4 in its flag byte is
                // set.
                if (CRAuthModel.decode_key(ac.EncodedKey, out key_crc, out key_end_date, out key_flags)
                    && (key_flags & 4) > 0)
                {
                    flag_ext_func_blocked = false;
                }

                byte[] licensed_to_crc;
                CRAuthModel.my_crc32(ac.LicensedTo, out licensed_to_crc);

                // Blocks again when the CRC of the LicensedTo text differs from the CRC inside the
                // key, or when the current time is at or past the key's end date. Both conditions
                // override the flag bit check above.
                if (!CRAuthModel.compare_crc(licensed_to_crc, key_crc) || DateTime.Now >= key_end_date)
                {
                    flag_ext_func_blocked = true;
                }
            }

            // Holds the pending user request, if any, that makes the run go ahead without input
            // files.
            RCUserReq puk_311_etalon_snd_req = null;

            // Requests are looked for only when there are no input files or in background mode. In
            // each СМЭВ mode this happens only when the matching zip mode is off.
            if ((f_list == null || f_list.Length == 0) || is_background_mode)
            {
                // The two bool arguments of scan_out_msg_dir differ between the FNS block (true,
                // false) and the SFR block (false, true). This selects which direction is scanned
                // for repeats.
                if (workmode == cb_workflow.FNS311OUTMODE.FNS311_SMEV_FNS)
                    if (!smev_311_config.get_fns_zip_mode)
                    {
                        cb_workflow.Cb311OutSmevFaultContext smev_fault_ctx = new cb_workflow.Cb311OutSmevFaultContext(localDbCon);

                        // установка процессора команд нотификаторов
                        smev_fault_ctx.set_notify_list(notificators_messages);

                        // ищем повторы для отправки эталона...
                        smev_fault_ctx.scan_out_msg_dir(context.get_curr_rule_id(), true, false);

                        // detect fns etalon 311 send req
                        puk_311_etalon_snd_req = context.get_last_user_req(
                            RCUserReqType.RC_USER_REQ_311_SMEV_FNS_ETALON_SEND);
                        // An etalon send request takes precedence. The resend request is read only
                        // when no etalon request is pending.
                        if (puk_311_etalon_snd_req == null)
                        {
                            puk_311_etalon_snd_req = context.get_last_user_req(
                            RCUserReqType.RC_USER_REQ_311_FNS_RESEND_OUT_SMEV);
                        }
                    }

                // Same sequence as the FNS block above, with the SFR request types and the
                // opposite scan flags.
                if (workmode == cb_workflow.FNS311OUTMODE.FNS311_SMEV_SFR)
                    if (!smev_311_config.get_sfr_zip_mode)
                    {
                        cb_workflow.Cb311OutSmevFaultContext smev_fault_ctx = new cb_workflow.Cb311OutSmevFaultContext(localDbCon);

                        // установка процессора команд нотификаторов
                        smev_fault_ctx.set_notify_list(notificators_messages);

                        // ищем повторы для отправки эталона...
                        smev_fault_ctx.scan_out_msg_dir(context.get_curr_rule_id(), false,true);

                        // detect sfr etalon 311 send req
                        puk_311_etalon_snd_req = context.get_last_user_req(
                            RCUserReqType.RC_USER_REQ_311_SMEV_SFR_ETALON_SEND);
                        if (puk_311_etalon_snd_req == null)
                        {
                            puk_311_etalon_snd_req = context.get_last_user_req(
                            RCUserReqType.RC_USER_REQ_311_SFR_RESEND_OUT_SMEV);
                        }
                    }
            }


            // Work exists when there are input files or a pending request. The transaction
            // variable is declared outside the try so that finally can roll back when a step fails
            // before the commit.
            if ((f_list != null && f_list.Length != 0)
                || puk_311_etalon_snd_req != null)
            {
                // транзакция БД
                Npgsql.NpgsqlTransaction transaction200 = null;
                try
                {
                    // The operation is counted, and pending virtual events are flushed, before the
                    // licence check. A blocked licence still counts as an attempted operation
                    // ending in error.
                    context.inc_succ_op_count();
                    context.flush_virtual_events();

                    // Thrown as SystemException, so the catch below records the message as the
                    // rule's error result.
                    if (flag_ext_func_blocked)
                    {
                        throw new SystemException("Расширенные функции обработки по П440/311 не поддерживаются ключом лицензии!");
                    }

                    // СМЭВ modes skip the contact checks. Every other mode needs both the first
                    // and the second contact and fails with the same message if either is missing.
                    switch (workmode)
                    {
                        case cb_workflow.FNS311OUTMODE.FNS311_SMEV_FNS:
                            break;
                        case cb_workflow.FNS311OUTMODE.FNS311_SMEV_SFR:
                            break;

                        default:
                            if (f_scontact == null)
                            {
                                throw new SystemException("Не удаётся идентифицировать получателя в имеющихся СКЗИ.");
                            }
                            if (f_scontact2 == null)
                            {
                                throw new SystemException("Не удаётся идентифицировать получателя в имеющихся СКЗИ.");
                            }
                            break;
                    }

                    // 312-п
                    // constructor
                    cb_workflow.Cb311OutContext fns311_312_out = new cb_workflow.Cb311OutContext(
                        TrGlobal.ProgDataAppDir,
                        localDbCon,
                        workmode, fns_311_config, smev_311_config);

                    // установка процессора команд нотификаторов
                    fns311_312_out.set_notify_list(notificators_messages);

                    // Collects per-file errors to log after the commit. Errors from
                    // scan_input_for_db_errors are added to this same list.
                    List<REventRuleFileError> input_errors = new List<REventRuleFileError>();

                    string f_out_path_macro = null;

                    // The null check covers runs triggered only by a user request.
                    if (f_list != null) // хак для пустого списка
                    {
                        for (int i1 = 0; i1 < f_list.Length; i1++)
                        {
                            string add_doc_err_str;
                            bool bres1 = fns311_312_out.add_source_doc(f_list[i1], out add_doc_err_str);

                            // The flag becomes true once any file is handed over, so runs with no
                            // files leave it false and skip the input cleanup below. Without file
                            // backup, the first rejected document sets it back to false, records
                            // the error and stops adding further files. With backup enabled,
                            // rejected documents are only listed and the loop goes on.
                            rule_ended_with_success = true;
                            if (!bres1)
                            {
                                input_errors.Add(
                                    new
                                        REventRuleFileError(f_recvr, context,
                                        add_doc_err_str, f_list[i1]));

                                if (!context.get_rule_use_file_backup())
                                {
                                    rule_ended_with_success = false;
                                    context.set_last_rule_end_res(
                                      RCWorkContext.ELastRuleEndRes.LAST_RULE_RES_WAS_ERROR, add_doc_err_str);
                                    break;
                                }
                            }
                        }
                    }

                    // Expands the result mask with no runtime store. Exactly one path is expected,
                    // and its directory is where copy_tran_res writes later.
                    s_proc.fill_res_value(result, RCStrProcessor.EnStrProcType.STR_PROC_TYPE_N_ON_X, 0, null);

                    // это может быть - список файлов
                    string[] f_out_files_list;
                    result.get_rt_values(out f_out_files_list);

                    // The directory is checked before the transaction starts, so a missing output
                    // folder fails the run without any database change.
                    if (f_out_files_list.Length != 1)
                        throw new SystemException("Внутрення ошибка выполнения правила");

                    f_out_path_macro = f_out_files_list[0];
                    string fns_fout_path = file_utils.
                        get_directory_name(f_out_path_macro);

                    if (!Directory.Exists(fns_fout_path))
                    {
                        throw new SystemException(
                        "Путь для выгрузки файлов не найден " +
                        "(проверте правильность указания папок выгрузки):" + fns_fout_path);
                    }

                    // Runs before begin_transaction, so these checks happen outside the archive
                    // transaction.
                    fns311_312_out.scan_input_for_db_errors(context, f_recvr, input_errors);

                    // Everything from archive packing to the sequence increment commits or rolls
                    // back together. If anything throws, finally rolls back, because
                    // transaction200 is still non-null.
                    transaction200 = localDbCon.begin_transaction();

                    List<cb_workflow.CbDocEvtParams> made_tran = null;

                    List<FnsDocRequistes> reg_f_131_list;
                    // Each true return packs one transport archive and reports its events and the
                    // source document list for that archive. The loop ends when arch_tran_tmp
                    // returns false. Which contacts and code it uses comes from the mode chosen
                    // earlier.
                    while (fns311_312_out.arch_tran_tmp
                        (
                        f_scontact,
                        f_scontact2, //311-П
                        f_scontact3, //311-П
                        sorting_mode,
                        s_proc,
                        out made_tran,
                        out reg_f_131_list
                        ))
                    {
                        // Logs one output event per packed archive, inside the transaction.
                        new
                          REventFnsFileOut(context, this, made_tran).log();

                        // делаем backup файлов
                        if (result_secondary.get_filled_text() != "")
                        {
                            // For each packed source document, the backup mask is expanded with a
                            // runtime store built from that document's file name, root document
                            // name, tax number, root date and form code. The form code is empty
                            // when there is no transport file data. So one mask can give a
                            // different folder per document.
                            for (int i1 = 0; i1 < reg_f_131_list.Count; i1++)
                            {
                                // генерим результат - бэкап
                                string file1 = reg_f_131_list[i1].full_file_name;
                                string form_code = "";
                                if (reg_f_131_list[i1].tran_file_data != null)
                                    form_code = reg_f_131_list[i1].tran_file_data.short_f_name_woe;

                                RCRuntimeStore st = new RCRuntimeStore(
                                    Path.GetFileName(file1),
                                reg_f_131_list[i1].root_doc_name,
                                reg_f_131_list[i1].nalog_number,
                                reg_f_131_list[i1].root_doc_date,
                                form_code);
                                s_proc.fill_res_value(result_secondary, RCStrProcessor.EnStrProcType.STR_PROC_TYPE_N_ON_X, 0, st);

                                // это может быть - список файлов
                                string[] f_out_files_list1;
                                result_secondary.get_rt_values(out f_out_files_list1);

                                // As with the main result, the backup mask must expand to exactly
                                // one path.
                                if (f_out_files_list1.Length != 1)
                                    throw new SystemException("Внутренняя ошибка выполнения правила");

                                string f_out_path_macr1 = f_out_files_list1[0];

                                string out_dir_path = file_utils.
                                    get_directory_name(f_out_path_macr1);

                                if (!Directory.Exists(out_dir_path))
                                {
                                    throw new SystemException(
                                    "Путь для выгрузки файлов не найден " +
                                    "(проверте правильность указания папок выгрузки):" + out_dir_path);
                                }

                                // The backup keeps the source file's own name and takes only the
                                // folder from the expanded mask.
                                string path_to_src_doc_copy = Path.Combine(
                                    out_dir_path, Path.GetFileName(file1));

                                // A failed copy is only logged and does not stop the loop. The
                                // database row below is updated with the backup folder either way.
                                try
                                {
                                    file_utils.safe_copy_file(
                                        file1,
                                        path_to_src_doc_copy,
                                        fns_311_config.max_file_copy_try);
                                }
                                catch (Exception e777)
                                {
                                    new REvent(e777).log();
                                }

                                // The file id is inserted into the SQL text while the path goes in
                                // as a parameter. The row records the folder, not the full backup
                                // file path.
                                localDbCon.do_command_query_par(
                                    "UPDATE s_fns_files SET " +
                                    "f_path_reserv = :param01 where file_id=" +
                                    reg_f_131_list[i1].get_db_id().ToString(),
                                    new string[] { Path.GetDirectoryName(path_to_src_doc_copy) },
                                    true);
                            }
                        }
                    }

                    // обновление номера очередного файла
                    localDbCon.get_seq_and_incr("fns311_state_seq");

                    // The sequence increment and the commit run only after every archive has
                    // packed. Setting the variable to null stops finally from rolling back the
                    // committed work.
                    localDbCon.commit_transaction(transaction200);
                    transaction200 = null;

                    // выдача сообщений об ошибках входных доков
                    for (int i1 = 0; i1 < input_errors.Count; i1++)
                    {
                        // Input errors are logged only after a successful commit. If packing
                        // throws, these queued errors are never logged.
                        input_errors[i1].log();
                    }

                    // After the commit, copy_tran_res is called repeatedly to copy each result to
                    // the expanded output path. Each copied result is logged with its form code
                    // and СМЭВ message info. This happens outside the transaction.
                    string out_form_code;
                    cb_workflow.RCSmevOutMsgInfo puk_311_smev_info_out;

                    // транзакция сделана - копировать файлы или ретраить отправку
                    while (fns311_312_out.copy_tran_res(f_out_path_macro, out out_form_code, out puk_311_smev_info_out))
                    {
                        new
                        REventFnsFileOut(context, this, out_form_code, puk_311_smev_info_out).log();
                    }

                    // The request's parameter object is tested against three types, and each
                    // matching block runs. The FNS and SFR etalon blocks call the same
                    // make_out_etalon_fns_sfr_req method and differ only in their log text.
                    if (puk_311_etalon_snd_req != null)
                    {
                        RCUserReqSmev311EtalonFns puk_311_etalon_gui_send_param_fns =
                            puk_311_etalon_snd_req.req_params as RCUserReqSmev311EtalonFns;

                        RCUserReqSmev311EtalonSfr puk_311_etalon_gui_send_param_sfr =
                            puk_311_etalon_snd_req.req_params as RCUserReqSmev311EtalonSfr;

                        RCUserReq311ResendSmev puk_311_etalon_send_sfr_param =
                            puk_311_etalon_snd_req.req_params as RCUserReq311ResendSmev;

                        string log_out = "";

                        string req_vs_type;
                        if (puk_311_etalon_gui_send_param_fns!=null)
                        {
                            req_vs_type = "Направление банками, оператором платформы цифрового рубля сведений, предусмотренных пунктом 1.1 статьи 86 НК РФ";
                            // On failure an error is logged only when log_out has text. On success
                            // an info event is logged, again only when log_out has text.
                            if (!fns311_312_out.make_out_etalon_fns_sfr_req(out log_out))
                            {
                                if (log_out != "")
                                    new REventContext(
                                    context, ELogLevel.UA_LOG_ERROR,
                                  "Ошибка при формировании эталонного запроса",
                                  "Ошибка при формировании эталонного запроса на ФНС:" + log_out).log();
                            }
                            else
                            {
                                if (log_out != "")
                                    new REventContext(
                                    context,
                                  "Сформирован эталонный запрос-эмулятор на ФНС...",
                                  "Сформирован эталонный запрос-эмулятор на ФНС, вид сведений - \"" + req_vs_type
                              + "\"\r\n" + log_out).log();
                            }
                        }

                        if (puk_311_etalon_gui_send_param_sfr!=null)
                        {
                            req_vs_type = "Получение от банков, оператора платформы цифрового рубля сведений об открытии/закрытии счетов";
                            if (!fns311_312_out.make_out_etalon_fns_sfr_req(out log_out))
                            {
                                if (log_out != "")
                                    new REventContext(
                                    context, ELogLevel.UA_LOG_ERROR,
                                  "Ошибка при формировании эталонного запроса",
                                  "Ошибка при формировании эталонного запроса на СФР:" + log_out).log();
                            }
                            else
                            {
                                if (log_out != "")
                                    new REventContext(
                                    context,
                                  "Сформирован эталонный запрос-эмулятор на СФР...",
                                  "Сформирован эталонный запрос-эмулятор на СФР, вид сведений - \"" + req_vs_type
                              + "\"\r\n" + log_out).log();
                            }
                        }

                        // Works through the listed transport ids in order. Each one is either an
                        // archive resend or an acknowledgement resend, as the request's flags say.
                        // The loop stops at the first id whose resend returns false.
                        if (puk_311_etalon_send_sfr_param != null)
                        {
                            for (int i1 = 0; i1 < puk_311_etalon_send_sfr_param.tr_ids.Count; i1++)
                            {
                                bool res_resend = false;
                                // The last argument is true only for the last id, so the archive
                                // state is saved once, at the end.
                                if (puk_311_etalon_send_sfr_param.is_resend_arch)
                                {
                                    res_resend = fns311_312_out.resend_out_smev_arch
                                        (puk_311_etalon_send_sfr_param.tr_ids[i1], puk_311_etalon_snd_req.req_guid, f_out_path_macro,
                                        // сохранять состояние архивов только в последней итерации
                                        i1 == puk_311_etalon_send_sfr_param.tr_ids.Count - 1);

                                    // For archive resends the file sequence is incremented once,
                                    // after the last id. This is outside the committed
                                    // transaction.
                                    if (i1 == puk_311_etalon_send_sfr_param.tr_ids.Count - 1)
                                    {
                                        // обновление номера очередного файла
                                        localDbCon.get_seq_and_incr("fns311_state_seq");
                                    }
                                }
                                else if (puk_311_etalon_send_sfr_param.is_send_ack)
                                {
                                    // Acknowledgement resends pass the same last-iteration flag
                                    // but do not touch the sequence.
                                    res_resend = fns311_312_out.resend_ack_out
                                        (puk_311_etalon_send_sfr_param.tr_ids[i1], puk_311_etalon_snd_req.req_guid,
                                        // сохранять состояние архивов только в последней итерации
                                        i1 == puk_311_etalon_send_sfr_param.tr_ids.Count - 1);
                                }


                                if (!res_resend)
                                {
                                    break;
                                }

                            }
                        }
                    }

                    // временные файлы почистили
                    fns311_312_out.clear_tmp_files();

                    // пошли по выходным файлам и добавляем их в статистику
                    for (int ie_i = 0; ie_i < fns311_312_out.result_files.Count; ie_i++)
                    {
                        // Every result file of the out context is added to the processor's
                        // statistics, whichever path produced it.
                        s_proc.add_result_stat(fns311_312_out.result_files[ie_i]);
                    }

                    // file notes are generated here
                    fns311_312_out.flush_note_stat_data();

                    // Input files are removed only when at least one was added without an aborting
                    // error. With file backup they are moved through the recoverer; otherwise they
                    // are deleted. Files already gone are skipped, and one deletion event is then
                    // generated for the whole list.
                    if (rule_ended_with_success)
                    {
                        // чистка входных документов
                        for (int i4 = 0; i4 < f_list.Length; i4++)
                        {
                            if (flag_in_files_removed)
                            {
                                if (File.Exists(f_list[i4]))
                                {
                                    if (context.get_rule_use_file_backup())
                                    {
                                        // перемещаем в бэкап (если задан каталог)
                                        f_recvr.make_safe_delete(f_list[i4]);
                                    }
                                    else
                                    {
                                        File.Delete(f_list[i4]);
                                    }
                                }
                            }
                        }

                        if (flag_in_files_removed)
                        {
                            REventFileDel.REventFileDel_generate(f_list, context);
                        }
                    }

                    // Any run that reaches this point without an exception ends as a success.
                    rule_ended_with_success = true;
                }
                catch (SystemException ee)
                {
                    // The exception is wrapped in RexBaseException. The message is then stored
                    // both as the recoverer's reason text and as the rule's last error result.
                    new RexBaseException(ee);

                    rule_ended_with_success = false;

                    f_recvr.set_input_rule_files_reason_text(ee.Message);
                    context.set_last_rule_end_res(
                        RCWorkContext.ELastRuleEndRes.LAST_RULE_RES_WAS_ERROR, ee.Message);
                }
                finally
                {
                    // Rolls back only when an exception left the transaction open. After the
                    // commit the variable is null.
                    if (transaction200 != null)
                        localDbCon.rollback_transaction(transaction200, true);
                }
            }
            else
            {
                // With no files and no request, a blocking rule returns false with the
                // no-new-operation result and no message. A non-blocking rule reports success.
                if (flag_may_block_process)
                {
                    rule_ended_with_success = false;
                    context.set_last_rule_end_res(
                        RCWorkContext.ELastRuleEndRes.LAST_RULE_RES_NO_NEW_OP, "");
                }
                else
                {
                    rule_ended_with_success = true;
                }
            }

            // Closes the processor's operation, paired with reset_for_new_op at the start, before
            // the result is returned.
            s_proc.end_op();
            return rule_ended_with_success;
        }
    }
}
