/*
 * Decrypts each file of a rule's input list into a matching destination path for the recipient
 * given as the second argument. The recipient code is looked up as a Werba, a Signa and a crypto
 * contact, and the kind that is found picks the decryption call. For Werba and Signa, an optional
 * GZIP unpack then runs on the decrypted file in place. Settings round-trip through pack_to_xml
 * and load_from_xml, and they are edited in CFormRuleOpEdit through init_controls and
 * save_from_controls_childs. try_run logs an event per file, may delete the inputs, and reports
 * failures through the work context.
 */
using System;
using System.IO;

using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.Xml;
using System.Xml;

namespace ixvobex
{
    class RCRuleOperationFDeCrypt : RCRuleOperationBase
    {
        /// <summary>
        /// When set, each file decrypted by the Werba or Signa branch is GZIP-unpacked in place;
        /// the crypto-contact branch ignores it. It is stored in XML and edited through checkbox 3.
        /// </summary>
        protected bool decompress = false;

        /// <summary>
        /// Declares two inputs (a file mask list and the recipient contact) and a file-list result
        /// whose paths come from the result mask, one per input file.
        /// </summary>
        public RCRuleOperationFDeCrypt() : base()
        {
            op_name_idx = 5;
            op_info = "FDeCrypt (Сигнатура,Верба)\r\n - расшифрование одного или нескольких файлов\r\n" +
                      "Входные параметры:\r\n" +
                      " параметр 1 - список файлов.\r\n" +
                      "    Тип:Файловый, список.\r\n" +
                      " параметр 2 - получатель.\r\n" +
                      "    Тип:СКЗИ абонент\r\n" +
                      "Результат:\r\n" +
                      "    Тип:Файловый, список.\r\n" +
                      "  путь назначения. задаётся\r\n" +
                      "  через <RES_NAME>,<RES_EXT>";

            input_params = new RCOpArgDescriptor[2];
            input_params[0] = new RCOpArgDescriptor();
            input_params[0].arg_info = "входной список файлов. (маска)";
            input_params[0].arg_name = "Входной список файлов";
            input_params[0].arg_type = RCOpArgType.OP_ARG_TYPE_FILE;
            input_params[0].is_file_type = true;
            input_params[0].is_list = true;

            input_params[1] = new RCOpArgDescriptor();
            input_params[1].arg_info = "получатель";
            input_params[1].arg_name = "получатель";
            input_params[1].arg_type = RCOpArgType.OP_ARG_TYPE_AB_CRYPT;
            input_params[1].is_file_type = true;
            input_params[1].is_list = true;

            result = new RCOpArgDescriptor();
            result.arg_info = "маска файла пути назначения ";
            result.arg_name = "маска файла пути назначения";
            result.arg_type = RCOpArgType.OP_ARG_TYPE_FILE;
            result.is_list = true;
            // By default inputs are deleted after decryption and an empty input list can stop the
            // rule; both is_RO_ overrides below return false for these flags.
            flag_in_files_removed = true;
            flag_may_block_process = true;
            decompress = false;
        }
        public override bool is_RO_flag_may_block_process()
        {
            return false;
        }

        public override bool is_RO_flag_in_files_removed()
        {
            return false;
        }
        /// <summary>
        /// Serialises both flags, decompress and every argument descriptor inside an element named
        /// after the real type. Booleans are written with ToString, so they come back as
        /// "True"/"False", which is the exact text load_from_xml compares against.
        /// </summary>
        public override string pack_to_xml(bool hash_mode = false)
        {
            string res = "";
            res = "<" + get_real_type_name() + ">\r\n";

            res = res + "<flag_in_files_removed>" + flag_in_files_removed.ToString() + "</flag_in_files_removed>\r\n";
            res = res + "<flag_may_block_process>" + flag_may_block_process.ToString() + "</flag_may_block_process>\r\n";
            res = res + "<decompress>" + decompress.ToString() + "</decompress>\r\n";

            if (input_params != null)
            {
                for (int i = 0; i < input_params.Length; i++)
                {
                    res = res + input_params[i].pack_to_xml("input_params", hash_mode);
                    res = res + "\r\n";
                }
            }
            if (result != null)
            {
                res = res + result.pack_to_xml("result", hash_mode);
                res = res + "\r\n";
            }

            res = res + "</" + get_real_type_name() + ">\r\n";

            return res;
        }

        /// <summary>
        /// Rebuilds state from XML written by pack_to_xml. Fields are cleared first, so an empty
        /// string, or a document without this type's element, leaves result and input_params null
        /// and decompress false. Input descriptors are appended in document order, so their order
        /// in the XML fixes the index each argument gets.
        /// </summary>
        public override void load_from_xml(string xml_str)
        {
            result = null;
            decompress = false;
            input_params = null;

            if (xml_str.Trim() == "")
            {
                return;
            }
            System.Xml.XmlDocument m_xml_doc = new System.Xml.XmlDocument();
            System.IO.StringReader rdr = new System.IO.StringReader(xml_str);
            m_xml_doc.Load(rdr);

            // Only the first element with this type's name is read; any later ones are ignored.
            var cl = m_xml_doc.GetElementsByTagName(get_real_type_name())[0];
            if (cl == null)
            {
                return;
            }

            System.Xml.XmlElement c_el = null;
            for (int i = 0; i < cl.ChildNodes.Count; i++)
            {
                c_el = (System.Xml.XmlElement)cl.ChildNodes[i];
                if (c_el.Name == "flag_in_files_removed")
                {
                    // Any text other than exactly "True" yields false.
                    flag_in_files_removed = (c_el.InnerText == "True");
                }

                if (c_el.Name == "flag_may_block_process")
                {
                    flag_may_block_process = (c_el.InnerText == "True");
                }

                if (c_el.Name == "decompress")
                {
                    decompress = (c_el.InnerText == "True");
                }

                if (c_el.Name == "RCOpArgDescriptor")
                {
                    if (c_el.GetAttribute("field_name") == "input_params")
                    {
                        RCOpArgDescriptor n_arg_descr = null;
                        n_arg_descr = new RCOpArgDescriptor(c_el.OuterXml);
                        if (input_params == null)
                        {
                            input_params = new RCOpArgDescriptor[1];
                            input_params[0] = n_arg_descr;
                        }
                        else
                        {
                            // The array grows by one per input descriptor: three input elements
                            // take the length through 1, 2 and then 3.
                            RCOpArgDescriptor[] tmp = new RCOpArgDescriptor[input_params.Length + 1];
                            for (int capt_i = 0; capt_i < input_params.Length; capt_i++)
                            {
                                tmp[capt_i] = input_params[capt_i];
                            }
                            tmp[input_params.Length] = n_arg_descr;
                            input_params = tmp;
                        }
                    }
                    if (c_el.GetAttribute("field_name") == "result")
                    {
                        result = new RCOpArgDescriptor(c_el.OuterXml);
                    }
                }
            }
        }
        /// <summary>
        /// The new instance starts with constructor defaults and then gets the base fields copied
        /// over; decompress belongs to this class, so it is copied separately.
        /// </summary>
        public override RCRuleOperationBase create_copy()
        {
            RCRuleOperationFDeCrypt new_op = new RCRuleOperationFDeCrypt();
            new_op.copy_base_class_params_from(this);
            new_op.decompress = decompress;
            return new_op;
        }

        /// <summary>
        /// Binds argument controls 1 and 2 and checkbox 3; the checkbox number must match the one
        /// read back in save_from_controls_childs.
        /// </summary>
        public override void init_controls(CFormRuleOpEdit op_form)
        {
            op_form.Text = get_sdt_form_capture(op_form.op_n_pos);
            op_form.init_base_geometry();

            op_form.fill_extra_params_panel();
            op_form.fill_input_agr_ctrl(input_params[0], 1, false, false);
            op_form.fill_input_agr_ctrl(input_params[1], 2, false, true);
            op_form.fill_input_cb(3, "Распаковка GZIP", decompress);

            op_form.fill_result_panel(result);
        }

        /// <summary>
        /// Only the decompress checkbox is read here, and the method returns true, so this class
        /// never refuses the form.
        /// </summary>
        public override bool save_from_controls_childs(CFormRuleOpEdit op_form, byte func1, byte func2, byte func3, PsDb db_conn, RCRule p_rule)
        {
            op_form.get_input_cb(3, ref decompress);
            return true;
        }

        /// <summary>
        /// Returns true when every file succeeded or its failure was absorbed by file backup, and
        /// false when a failure without backup stopped the loop or an exception was caught. With an
        /// empty input list it returns true only when flag_may_block_process is false.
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
                    // The operation is counted and pending virtual events are flushed before any
                    // file is processed, so the count rises even if every file then fails.
                    context.inc_succ_op_count();
                    context.flush_virtual_events();
                    string[] dest_vals;
                    // Builds one destination path per input (N-on-N). A different count means the
                    // mask expansion and the input list disagree, and the whole operation then
                    // fails through the catch below.
                    s_proc.fill_res_value(result, RCStrProcessor.EnStrProcType.STR_PROC_TYPE_N_ON_N, 0, null, false);
                    result.get_rt_values(out dest_vals);
                    if (inp_vals.Length != dest_vals.Length)
                    {
                        throw new System.SystemException("Внутрення ошибка выполнения правила");
                    }
                    res = true;

                    for (int i = 0; i < dest_vals.Length; i++)
                    {
                        RCfData f_data = context.get_f_data();
                        RCWerbaContact fc_dest_w = null;
                        RCSignaContact fc_dest_s = null;
                        RCCryptoContact fc_dest_c = null;

                        // The same recipient code is resolved three ways, again for every file.
                        // When none matches, res is false and the file is reported below with this
                        // message.
                        fc_dest_w = f_data.get_wcontact_by_strcode(input_params[1].get_filled_text());
                        fc_dest_s = f_data.get_scontact_by_strcode(input_params[1].get_filled_text());
                        fc_dest_c = f_data.get_crypto_contact_by_strcode(input_params[1].get_filled_text());

                        string msg = "";
                        if (fc_dest_w == null && fc_dest_s == null && fc_dest_c == null)
                        {
                            res = false;
                            msg = "Получатель не найден";
                        }
                        // The Werba and Signa checks are separate ifs, so if both contacts
                        // resolve, both decryptions run on the same paths and the Signa result
                        // replaces res.
                        if (fc_dest_w != null)
                        {
                            fc_dest_w.cache_w_conf(f_data);
                            WerbaContext w_context = new WerbaContext();
                            res = w_context.decrypt_file(inp_vals[i], dest_vals[i], fc_dest_w, out msg);
                            if (decompress)
                            {
                                if (res)
                                {
                                    // Unpacks over the decrypted file itself (same input and
                                    // output path), and only when decryption succeeded.
                                    res = RCRuleOperationGUNZIP.gzip_unpack_msg(dest_vals[i], dest_vals[i], ref msg);
                                }
                            }
                        }
                        if (fc_dest_s != null)
                        {
                            fc_dest_s.cache_s_conf(f_data);
                            RCSignaContext s_context = new RCSignaContext();
                            res = s_context.decrypt_file_proxy(fc_dest_s.get_s_conf_ptr(), out msg, inp_vals[i], dest_vals[i], fc_dest_s);
                            if (decompress)
                            {
                                if (res)
                                {
                                    res = RCRuleOperationGUNZIP.gzip_unpack_msg(dest_vals[i], dest_vals[i], ref msg);
                                }
                            }
                        }
                        else if (fc_dest_c != null)
                        {
                            fc_dest_c.cache_s_conf(f_data);
                            // For crypto contacts, a trailing .enc, compared case-insensitively,
                            // is cut from the destination: "doc.pdf.ENC" becomes "doc.pdf",
                            // exactly 4 characters shorter.
                            string ext = System.IO.Path.GetExtension(dest_vals[i]).ToLower();
                            if (ext == ".enc")
                            {
                                dest_vals[i] = dest_vals[i].Substring(0, dest_vals[i].Length - 4);
                            }
                            // dest_vals[i] is passed by ref, so the delete check and result stats
                            // below use the path the call leaves. A failure with a message is
                            // thrown, which aborts all remaining files through the catch. A
                            // failure with an empty message goes to the per-file handling instead.
                            res = RCCryptoContext.DecryptFile_no_exc(inp_vals[i], ref dest_vals[i], fc_dest_c, out msg);
                            if (!res && msg != "")
                            {
                                throw new System.SystemException(msg);
                            }

                        }
                        // With file backup on, a failed file is logged and skipped, and the loop
                        // goes on with res reset to true. Otherwise the rule is marked as failed
                        // and the loop stops at this file.
                        if (!res)
                        {
                            new REventRuleFileError(f_recvr, context, msg, inp_vals[i]).log();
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
                            // The input is removed only when it differs from the output path,
                            // compared case-insensitively, so decrypting onto the same path never
                            // deletes the result. With backup on, the recoverer's make_safe_delete
                            // is used instead of a plain delete.
                            if (flag_in_files_removed && dest_vals[i].ToLower() != inp_vals[i].ToLower())
                            {
                                if (context.get_rule_use_file_backup())
                                {
                                    f_recvr.make_safe_delete(inp_vals[i]);
                                }
                                else
                                {
                                    System.IO.File.Delete(inp_vals[i]);
                                }
                                new REventFileDel(inp_vals[i], context).log();
                            }
                            s_proc.add_result_stat(dest_vals[i]);
                        }
                    }
                }
                catch (System.SystemException exc)
                {
                    // The exception object is created but not thrown; the error text goes to the
                    // recoverer and to the context's last rule result.
                    new RexBaseException(exc);
                    res = false;
                    f_recvr.set_input_rule_files_reason_text(exc.Message);
                    context.set_last_rule_end_res(RCWorkContext.ELastRuleEndRes.LAST_RULE_RES_WAS_ERROR, exc.Message);
                }
            }
            else
            {
                // No input files: with flag_may_block_process set, the rule stops and is marked as
                // having no new operation; otherwise the operation counts as passed.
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

            // end_op runs on every path, pairing with reset_for_new_op at the start.
            s_proc.end_op();
            return res;
        }
    }
}
