/*
 * Encrypts each file of an input list into a destination path for up to three recipients. It picks
 * Signa, crypto-contact or Werba encryption according to what the recipient codes resolve to. Six
 * arguments are kept: files, sender, three recipient slots, and an algorithm name used only for
 * crypto contacts. post_load_xml pads configurations saved with fewer arguments up to six.
 * save_from_controls_childs checks the recipients against the shared contact data before the form
 * is accepted, and try_run repeats the lookups for each file, optionally GZIP-packs before Signa
 * encryption, logs events and may delete the inputs.
 */
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.IO;
using System.Xml;
using System.Security.Cryptography.Xml;
using ICSharpCode.SharpZipLib.Zip;
using System.Security.Cryptography;
using ICSharpCode.SharpZipLib.Checksum;

namespace ixvobex
{
    class RCRuleOperationFEnCrypt : RCRuleOperationBase
    {
        /// <summary>
        /// When set, the input is GZIP-packed into the destination path before encryption; try_run
        /// applies it only in the Signa branch. It is stored in XML and edited through checkbox 9.
        /// </summary>
        protected bool compress = false;

        public RCRuleOperationFEnCrypt() : base()
        {
            op_name_idx = 4;
            op_info = "FEnCrypt (Сигнатура,Верба)\r\n - шифрование одного или нескольких файлов\r\n" +
                      "Входные параметры:\r\n" +
                      " параметр 1 - список файлов.\r\n" +
                      "    Тип:Файловый, список.\r\n" +
                      " параметр 2 - отправитель. (для СКЗИ \"Сигнатура\" игнорируется)\r\n" +
                      "    Тип:Контакт\r\n" +
                      " параметр 3 - получатель.\r\n" +
                      "    Тип:Контакт\r\n" +
                      "Результат:\r\n" +
                      "    Тип:Файловый, список.\r\n" +
                      "  путь назначения. задаётся\r\n" +
                      "  через <RES_NAME>,<RES_EXT>";

            // Index order is relied on throughout: 0 files, 1 sender, 2 first recipient, 3 and 4
            // extra recipients, 5 algorithm name. post_load_xml, save_from_controls_childs and
            // try_run all use these fixed positions.
            input_params = new RCOpArgDescriptor[6];
            input_params[0] = new RCOpArgDescriptor();
            input_params[0].arg_info = "входной список файлов. (маска)";
            input_params[0].arg_name = "Входной список файлов";
            input_params[0].arg_type = RCOpArgType.OP_ARG_TYPE_FILE;
            input_params[0].is_file_type = true;
            input_params[0].is_list = true;

            input_params[1] = new RCOpArgDescriptor();
            input_params[1].arg_info = "отправитель  (для СКЗИ \"Сигнатура\" игнорируется)";
            input_params[1].arg_name = "отправитель";
            input_params[1].arg_type = RCOpArgType.OP_ARG_TYPE_AB_CRYPT;
            input_params[1].is_file_type = true;
            input_params[1].is_list = true;

            input_params[2] = new RCOpArgDescriptor();
            input_params[2].arg_info = "получатель";
            input_params[2].arg_name = "получатель";
            input_params[2].arg_type = RCOpArgType.OP_ARG_TYPE_AB_CRYPT;
            input_params[2].is_file_type = true;
            input_params[2].is_list = true;

            input_params[3] = new RCOpArgDescriptor();
            input_params[3].arg_info = "получатель (2)";
            input_params[3].arg_name = "получатель (2)";
            input_params[3].arg_type = RCOpArgType.OP_ARG_TYPE_AB_CRYPT;
            input_params[3].is_file_type = true;
            input_params[3].is_list = true;

            input_params[4] = new RCOpArgDescriptor();
            input_params[4].arg_info = "получатель (3)";
            input_params[4].arg_name = "получатель (3)";
            input_params[4].arg_type = RCOpArgType.OP_ARG_TYPE_AB_CRYPT;
            input_params[4].is_file_type = true;
            input_params[4].is_list = true;
            
            input_params[5] = new RCOpArgDescriptor();
            input_params[5].arg_info = "алгоритм шифрования (только криптоПро)";
            input_params[5].arg_name = "алгоритм шифрования (только криптоПро)";
            input_params[5].arg_type = RCOpArgType.OP_ARG_TYPE_STRING;
            input_params[5].is_file_type = true;
            input_params[5].is_list = true;

            result = new RCOpArgDescriptor();
            result.arg_info = "маска файла пути назначения ";
            result.arg_name = "маска файла пути назначения";
            result.arg_type = RCOpArgType.OP_ARG_TYPE_FILE;
            result.is_list = true;
            // By default inputs are deleted after encryption and an empty input list can stop the
            // rule; both is_RO_ overrides return false.
            flag_in_files_removed = true;
            flag_may_block_process = true;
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
        /// The new instance starts with constructor defaults and gets the base fields copied;
        /// compress belongs to this class, so it is copied separately.
        /// </summary>
        public override RCRuleOperationBase create_copy()
        {
            RCRuleOperationFEnCrypt new_op = new RCRuleOperationFEnCrypt();
            new_op.copy_base_class_params_from(this);
            new_op.compress = compress;
            return new_op;
        }

        /// <summary>
        /// Compresses f_in into f_out through a temporary file, so f_out is replaced only after
        /// compression has finished. The whole input is read into memory first. Any failure deletes
        /// the temporary file and is rethrown as a SystemException, which the catch in try_run
        /// turns into a rule error.
        /// </summary>
        protected static void gzip_pack(string f_in, string f_out)
        {
            // GetTempFileName creates an empty file; it is removed here so that FileMode.CreateNew
            // below does not fail on an existing file.
            string tmp_file = System.IO.Path.GetTempFileName();
            if (System.IO.File.Exists(tmp_file))
            {
                System.IO.File.Delete(tmp_file);
            }
            try
            {
                byte[] in_data = System.IO.File.ReadAllBytes(f_in);
                using (FileStream writer = new FileStream(tmp_file, System.IO.FileMode.CreateNew))
                {
                    // Disposing the GZip stream before the file stream writes the GZIP trailer;
                    // the move below runs only after both are closed.
                    using (System.IO.Compression.GZipStream g_stream = new System.IO.Compression.GZipStream(writer, CompressionMode.Compress, false))
                    {
                        g_stream.Write(in_data, 0, in_data.Length);
                        g_stream.Flush();
                    }
                }
                // File.Move does not overwrite, so an existing f_out is deleted first.
                if (System.IO.File.Exists(f_out))
                {
                    System.IO.File.Delete(f_out);
                }
                System.IO.File.Move(tmp_file, f_out);
            }
            catch (System.Exception E)
            {
                if (System.IO.File.Exists(tmp_file))
                {
                    System.IO.File.Delete(tmp_file);
                }
                throw new System.SystemException("Ошибка сжатия файла GZIP:" + E.Message);
            }
        }


        /// <summary>
        /// Same layout as the other operations plus a compress element; booleans written with
        /// ToString read back as true only for the exact text "True".
        /// </summary>
        public override string pack_to_xml(bool hash_mode = false)
        {
            string res = "";
            res = "<" + get_real_type_name() + ">\r\n";

            res = res + "<flag_in_files_removed>" + flag_in_files_removed.ToString() + "</flag_in_files_removed>\r\n";
            res = res + "<flag_may_block_process>" + flag_may_block_process.ToString() + "</flag_may_block_process>\r\n";
            res = res + "<compress>" + compress.ToString() + "</compress>\r\n";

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
        /// Clears all fields, then rebuilds them from the first element named after this type.
        /// Input descriptors are appended in document order, so XML saved with fewer descriptors
        /// gives a shorter array, which post_load_xml then pads.
        /// </summary>
        public override void load_from_xml(string xml_str)
        {
            result = null;
            compress = false;
            input_params = null;

            if (xml_str.Trim() == "")
            {
                return;
            }
            System.Xml.XmlDocument m_xml_doc = new System.Xml.XmlDocument();
            System.IO.StringReader rdr = new System.IO.StringReader(xml_str);
            m_xml_doc.Load(rdr);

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
                    flag_in_files_removed = (c_el.InnerText == "True");
                }

                if (c_el.Name == "flag_may_block_process")
                {
                    flag_may_block_process = (c_el.InnerText == "True");
                }

                if (c_el.Name == "compress")
                {
                    compress = (c_el.InnerText == "True");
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
                            // The array grows by one element for each input descriptor found.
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
        /// Pads input_params to six entries for older saved configurations. With five entries, only
        /// the algorithm slot is appended. With fewer, the loaded entries are kept and fresh
        /// descriptors fill the missing slots 3, 4 and 5. For example, three loaded inputs become
        /// files, sender and recipient, followed by new recipient (2), recipient (3) and algorithm
        /// slots.
        /// </summary>
        public override void post_load_xml()
        {
            int len = input_params.Length;
            // Arrays that already hold six or more entries are left as loaded.
            if (len >= 6)
            {
                return;
            }
            RCOpArgDescriptor[] tmp;
            if (len == 5)
            {
                tmp = new RCOpArgDescriptor[6];
                for (int i = 0; i < 6; i++)
                {
                    if (i < 5)
                    {
                        tmp[i] = input_params[i];
                    }
                    else if (i == 5)
                    {
                        tmp[5] = new RCOpArgDescriptor();
                        tmp[5].arg_info = "алгоритм шифрования (только криптоПро)";
                        tmp[5].arg_name = "алгоритм шифрования (только криптоПро)";
                        tmp[5].arg_type = RCOpArgType.OP_ARG_TYPE_STRING;
                        tmp[5].is_file_type = true;
                        tmp[5].is_list = true;
                    }
                }
                input_params = tmp;
            }
            else
            {
                tmp = new RCOpArgDescriptor[6];
                for (int i = 0; i < 6; i++)
                {
                    if (i < input_params.Length)
                    {
                        tmp[i] = input_params[i];
                    }
                    else
                    {
                        // Only slots 3 to 5 get new descriptors here; slots below the loaded
                        // length keep their loaded descriptors.
                        if (i == 3)
                        {
                            tmp[3] = new RCOpArgDescriptor();
                            tmp[3].arg_info = "получатель (2)";
                            tmp[3].arg_name = "получатель (2)";
                            tmp[3].arg_type = RCOpArgType.OP_ARG_TYPE_AB_CRYPT;
                            tmp[3].is_file_type = true;
                            tmp[3].is_list = true;
                        }
                        if (i == 4)
                        {
                            tmp[4] = new RCOpArgDescriptor();
                            tmp[4].arg_info = "получатель (3)";
                            tmp[4].arg_name = "получатель (3)";
                            tmp[4].arg_type = RCOpArgType.OP_ARG_TYPE_AB_CRYPT;
                            tmp[4].is_file_type = true;
                            tmp[4].is_list = true;
                        }
                        if (i == 5)
                        {
                            tmp[5] = new RCOpArgDescriptor();
                            tmp[5].arg_info = "алгоритм шифрования (только криптоПро)";
                            tmp[5].arg_name = "алгоритм шифрования (только криптоПро)";
                            tmp[5].arg_type = RCOpArgType.OP_ARG_TYPE_STRING;
                            tmp[5].is_file_type = true;
                            tmp[5].is_list = true;
                        }
                    }
                }
                input_params = tmp;
            }
        }
        /// <summary>
        /// Binds six argument controls and checkbox 9; the algorithm control offers the names from
        /// RCCryptoContext.get_avail_crypto_algs. The checkbox number must match the one read in
        /// save_from_controls_childs.
        /// </summary>
        public override void init_controls(CFormRuleOpEdit op_form)
        {
            op_form.Text = get_sdt_form_capture(op_form.op_n_pos);
            op_form.init_base_geometry();

            op_form.fill_extra_params_panel();
            op_form.fill_input_agr_ctrl(input_params[0], 1, false, true);
            op_form.fill_input_agr_ctrl(input_params[1], 2, false, true);
            op_form.fill_input_agr_ctrl(input_params[2], 3, false, true);
            op_form.fill_input_agr_ctrl(input_params[3], 4, true, false);
            op_form.fill_input_agr_ctrl(input_params[4], 5, true, false);
            List<string> algs = RCCryptoContext.get_avail_crypto_algs();
            op_form.fill_input_agr_ctrl(input_params[5], 6,false,false,false,algs);

            op_form.fill_input_cb(9, "архивация GZIP", compress);

            op_form.fill_result_panel(result);
        }

        /// <summary>
        /// Checks the edited arguments against the shared contact data; to refuse the form it shows
        /// an error and returns false. An array shorter than five entries is accepted without
        /// checks.
        /// </summary>
        public override bool save_from_controls_childs(CFormRuleOpEdit op_form, byte func1, byte func2, byte func3, PsDb db_conn, RCRule p_rule)
        {
            if (input_params.Length < 5)
            {
                return true;
            }
            if (input_params[0].get_filled_text() == "")
            {
                base_utils.ShowErrorMessage("Входной список файлов не должен быть пустым!", "");
                return false;
            }
            if (input_params[2].get_filled_text() == "")
            {
                base_utils.ShowErrorMessage("Необходимо указать хотя бы одного получателя!", "");
                return false;
            }

            // The compress checkbox is read before the recipient checks, so it is updated even
            // when a later check refuses the form.
            op_form.get_input_cb(9, ref compress);

            List<long> conf_vals = new List<long>();
            bool have_cproc = false;
            // Contact lookups run under the global data lock; recipient slots 2 to 4 are checked,
            // and blank ones are skipped.
            lock (TrGlobal.f_data_global_locker)
            {
                for (int i = 2; i <= 4; i++)
                {
                    string val = input_params[i].get_filled_text();
                    if (val.Trim() == "")
                    {
                        continue;
                    }
                    RCWerbaContact c_w = TrGlobal.f_data_global.get_wcontact_by_strcode(val);
                    RCSignaContact c_s = TrGlobal.f_data_global.get_scontact_by_strcode(val);
                    RCCryptoContact c_crypto = TrGlobal.f_data_global.get_crypto_contact_by_strcode(val);

                    if (c_crypto != null)
                    {
                        have_cproc = true;
                    }

                    // Configuration ids are collected only for Werba and Signa contacts; a crypto
                    // contact only marks that an algorithm may be given.
                    if (c_w != null)
                    {
                        conf_vals.Add(c_w.get_parent_conf_id());
                    }
                    if (c_s != null)
                    {
                        conf_vals.Add(c_s.get_parent_conf_id());
                    }

                    // A Werba contact is accepted only in the first recipient slot (index 2).
                    if (i > 2 && (c_w != null))
                    {
                        base_utils.ShowErrorMessage("Получатель из нескольких абонентов для СКЗИ Werba не поддерживается!", "");
                        return false;
                    }
                }
            }
            // A chosen algorithm is refused unless at least one recipient is a crypto contact; an
            // empty value or the default label passes.
            string alg = input_params[5].get_filled_text();
            if (!have_cproc && alg != "Не задан (по умолчанию)" && alg != "")
            {
                base_utils.ShowErrorMessage("Алгоритм шифрования задается только для абонентов криптоПро!", "");
                return false;
            }

            // Every collected id must equal the one before it: ids [7, 7, 9] fail at the third
            // entry, and an empty list passes.
            long check_cid = 0;
            for (int i = 0; i < conf_vals.Count(); i++)
            {
                if (i > 0 && conf_vals[i] != check_cid)
                {
                    base_utils.ShowErrorMessage("Все получатели должны иметь общую конфигурацию СКЗИ!", "");
                    return false;
                }
                check_cid = conf_vals[i];
            }
            return true;
        }

        /// <summary>
        /// For each file, the sender and recipients are resolved. Signa is used when the first
        /// recipient is a Signa contact; otherwise the crypto-contact path is used when any of
        /// slots 1 to 4 is a crypto contact; otherwise Werba. res ends true unless a failure
        /// without file backup stops the loop or the catch runs.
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
                    // The operation is counted and virtual events are flushed before any file is
                    // encrypted.
                    context.inc_succ_op_count();
                    context.flush_virtual_events();
                    res = true;
                    string[] dest_vals;
                    // One destination per input; a count mismatch aborts the whole operation
                    // through the catch.
                    s_proc.fill_res_value(result, RCStrProcessor.EnStrProcType.STR_PROC_TYPE_N_ON_N, 0, null, false);
                    result.get_rt_values(out dest_vals);
                    if (inp_vals.Length != dest_vals.Length)
                    {
                        throw new System.SystemException("Внутрення ошибка выполнения правила");
                    }

                    for (int i = 0; i < dest_vals.Length; i++)
                    {
                        // Contacts are resolved again for every file from the context's data.
                        RCfData f_data = context.get_f_data();
                        RCWerbaContact fc_src_w = null;
                        RCWerbaContact fc_dest_w = null;
                        RCSignaContact fc_dest_s = null;
                        fc_src_w = f_data.get_wcontact_by_strcode(input_params[1].get_filled_text());
                        fc_dest_w = f_data.get_wcontact_by_strcode(input_params[2].get_filled_text());
                        fc_dest_s = f_data.get_scontact_by_strcode(input_params[2].get_filled_text());

                        RCSignaContact[] ctss = null;

                        // Counts the filled extra recipient slots 3 and 4, giving 0, 1 or 2.
                        int exr_ctcs_count = 0;

                        if(input_params[3].get_filled_text()!="")
                        {
                            exr_ctcs_count++;
                        }
                        if (input_params[4].get_filled_text() != "")
                        {
                            exr_ctcs_count++;
                        }

                        List<RCCryptoContact> crypto_ctcs = new List<RCCryptoContact>();

                        // Crypto contacts are gathered from slots 1 to 4, so a sender in slot 1
                        // that resolves as a crypto contact is added alongside the recipients.
                        if (f_data.get_crypto_contact_by_strcode(input_params[1].get_filled_text()) != null)
                        {
                            crypto_ctcs.Add(f_data.get_crypto_contact_by_strcode(input_params[1].get_filled_text()));
                        }
                        if (f_data.get_crypto_contact_by_strcode(input_params[2].get_filled_text()) != null)
                        {
                            crypto_ctcs.Add(f_data.get_crypto_contact_by_strcode(input_params[2].get_filled_text()));
                        }
                        if (f_data.get_crypto_contact_by_strcode(input_params[3].get_filled_text()) != null)
                        {
                            crypto_ctcs.Add(f_data.get_crypto_contact_by_strcode(input_params[3].get_filled_text()));
                        }
                        if (f_data.get_crypto_contact_by_strcode(input_params[4].get_filled_text()) != null)
                        {
                            crypto_ctcs.Add(f_data.get_crypto_contact_by_strcode(input_params[4].get_filled_text()));
                        }

                        for (int c_idx = 0; c_idx < crypto_ctcs.Count; c_idx++)
                        {
                            crypto_ctcs[c_idx].cache_s_conf(f_data);
                        }

                        string Crypto_alg = input_params[5].get_filled_text();

                        // Builds the multi-recipient Signa list: the first recipient, then the
                        // filled extra slots in order. Example: slot 3 blank and slot 4 filled
                        // gives a count of 1 and an array of 2, and the while loop skips slot 3 to
                        // take slot 4. If any entry is not a Signa contact, the list is dropped
                        // and the single-recipient call is used.
                        if (exr_ctcs_count > 0)
                        {
                            bool ass_null = false;
                            ctss = new RCSignaContact[(exr_ctcs_count + 1)];
                            ctss[0] = f_data.get_scontact_by_strcode(input_params[2].get_filled_text());
                            if (ctss[0] != null)
                            {
                                ctss[0].cache_s_conf(f_data);
                            }
                            else
                            {
                                ass_null = true;
                            }
                            int slot_idx = 3;
                            for (int cidx = 1; cidx < (exr_ctcs_count + 1); cidx++)
                            {
                                // The loop finds a filled slot for each extra entry because the
                                // count above only counted filled slots 3 and 4.
                                while (input_params[slot_idx].get_filled_text() == "")
                                {
                                    slot_idx++;
                                }
                                ctss[cidx] = f_data.get_scontact_by_strcode(input_params[slot_idx].get_filled_text());
                                slot_idx++;
                                if (ctss[cidx] != null)
                                {
                                    ctss[cidx].cache_s_conf(f_data);
                                }
                                else
                                {
                                    ass_null = true;
                                }
                            }
                            if (ass_null)
                            {
                                ctss = null;
                            }
                        }

                        // Werba configurations are cached only when both sender and recipient
                        // resolve.
                        if (fc_src_w != null && fc_dest_w != null)
                        {
                            fc_src_w.cache_w_conf(f_data);
                            fc_dest_w.cache_w_conf(f_data);
                        }
                        if (fc_dest_s != null)
                        {
                            fc_dest_s.cache_s_conf(f_data);
                        }
                        string msg = "";

                        if (fc_dest_s != null)
                        {
                            RCSignaContext s_context = new RCSignaContext();
                            string fusedFileName = inp_vals[i];
                            // With compress, the packed file is written to the destination path
                            // and then encrypted from there onto that same path; without it, the
                            // input is encrypted directly.
                            if (compress)
                            {
                                gzip_pack(inp_vals[i], dest_vals[i]);
                                fusedFileName = dest_vals[i];
                            }
                            if (ctss != null)
                            {
                                // The first recipient's configuration is used for the whole
                                // recipient list.
                                res = s_context.encrypt_file_proxy(ctss[0].get_s_conf_ptr(), out msg, fusedFileName, dest_vals[i], ctss);
                            }
                            else
                            {
                                res = s_context.encrypt_file_proxy(fc_dest_s.get_s_conf_ptr(), out msg, fusedFileName, dest_vals[i], fc_dest_s);
                            }
                        }
                        else if (crypto_ctcs.Count > 0)
                        {
                            // The outcome of this call is not stored in res, so res keeps its
                            // earlier value. compress is not applied on this path, and the
                            // algorithm label is mapped to an OID by get_crypto_alg_oid_by_st.
                            RCCryptoContext.EncryptFile(inp_vals[i], dest_vals[i], crypto_ctcs, RCCryptoContext.get_crypto_alg_oid_by_st(Crypto_alg));
                        }
                        else
                        {
                            // Used when the first recipient is not a Signa contact and no slot
                            // holds a crypto contact; the sender and recipient come from slots 1
                            // and 2.
                            WerbaContext w_context = new WerbaContext();
                            res = w_context.encrypt_file(inp_vals[i], dest_vals[i], fc_src_w, fc_dest_w, out msg);
                        }

                        // With backup on, a failed file is logged and skipped with res reset to
                        // true; otherwise the rule is marked failed and the loop stops at this
                        // file.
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
                            // The input is deleted only when it differs from the destination,
                            // compared case-insensitively; in backup mode the delete goes through
                            // the recoverer.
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
                            // Statistics record the destination path, which holds the encrypted
                            // output.
                            s_proc.add_result_stat(dest_vals[i]);
                        }
                    }
                }
                catch (System.SystemException exc)
                {
                    // The exception object is built but not thrown; its message is recorded on the
                    // recoverer and in the rule result.
                    new RexBaseException(exc);
                    res = false;
                    f_recvr.set_input_rule_files_reason_text(exc.Message);
                    context.set_last_rule_end_res(RCWorkContext.ELastRuleEndRes.LAST_RULE_RES_WAS_ERROR, exc.Message);
                }
            }
            else
            {
                // No input files: the rule is blocked with the no-new-operation status only when
                // flag_may_block_process is set; otherwise the operation passes.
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

            // end_op pairs with reset_for_new_op on every path.
            s_proc.end_op();
            return res;
        }
    }
}
