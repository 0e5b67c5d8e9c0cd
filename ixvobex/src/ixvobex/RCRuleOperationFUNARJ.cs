/*
 * Unpacks a list of archive files (ARJ-style, CAB, ZST and multi-volume ARJ) into output files
 * named by a result mask. Settings round-trip through XML, and two checkboxes on the edit form
 * control CAB input and multi-volume support. try_run makes two passes. The first lists each
 * archive's entries into the string processor, or extracts multi-volume sets right away into a
 * temporary folder. The processor then expands the result mask for all listed entries, and the
 * second pass writes each entry to the output index it was mapped to. Inputs may be deleted when
 * the step succeeds.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Windows.Forms;
using System.IO;
using System.Xml;

using ZstdSharp;

//==========FUNARJ

namespace ixvobex{
    /// <summary>
    /// Rule operation for unpacking. Beyond the base parameters, it stores only whether input is
    /// CAB and whether multi-volume ARJ sets are handled.
    /// </summary>
    class RCRuleOperationFUNARJ : RCRuleOperationBase
    {
        /// <summary>
        /// use_cab makes archives open as CAB; use_multy_volume enables the volume-part lookup in
        /// try_run, and try_run can also turn it on.
        /// </summary>
        protected bool use_cab, use_multy_volume;

        public RCRuleOperationFUNARJ()
        {
            op_name_idx = 8;
            // Help text shown for the operation: one input file list and a list-type file result
            // built from the output mask.
            op_info = "FUNARJ\r\n - разархивирование нескольких файлов в файлы\r\nВходные параметры:\r\n"
                + " параметр 1 - список файлов.\r\n    Тип:Файловый, список.\r\n"
                + "Результат:\r\n    Тип:Файловый, список.\r\n  путь назначения. задаётся\r\n"
                + "  через <RES_NAME>,<RES_EXT>";
            // Only one input, the list of archives; the output names come entirely from the result
            // mask.
            input_params = new RCOpArgDescriptor[1];
            input_params[0] = new RCOpArgDescriptor();
            input_params[0].arg_info = "входной список файлов. (маска)";
            input_params[0].arg_name = "Входной список файлов";
            input_params[0].arg_type = RCOpArgType.OP_ARG_TYPE_FILE;
            input_params[0].is_file_type = true;
            input_params[0].is_list = true;
            result = new RCOpArgDescriptor();
            result.arg_info = "маска выходных файлов";
            result.arg_name = "маска выходных файлов";
            result.arg_type = RCOpArgType.OP_ARG_TYPE_FILE;
            result.is_list = true;

            // By default the archives are removed after success, and an empty input list ends the
            // rule with the no-new-operation result.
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
        /// The copy gets the base parameters through copy_base_class_params_from plus both flags.
        /// </summary>
        public override RCRuleOperationBase create_copy()
        {
            RCRuleOperationFUNARJ res_op = new RCRuleOperationFUNARJ();
            res_op.copy_base_class_params_from(this);
            res_op.use_cab = use_cab;
            res_op.use_multy_volume = use_multy_volume;

            return res_op;
        }
        /// <summary>
        /// Checkbox positions 3 and 4 must match the get_input_cb calls in
        /// save_from_controls_childs.
        /// </summary>
        public override void init_controls(CFormRuleOpEdit op_form)
        {
            op_form.Text = get_sdt_form_capture(op_form.op_n_pos);
            op_form.init_base_geometry(0);
            op_form.fill_extra_params_panel();
            op_form.fill_input_agr_ctrl(input_params[0], 1, false, false, false, null, null);
            op_form.fill_input_cb(3, "формат входного архива - CAB", use_cab, true);
            op_form.fill_input_cb(4, "поддержка много-томных архивов (ARJ)", use_multy_volume, false);
            op_form.fill_result_panel(result);
        }
        /// <summary>
        /// CAB input and multi-volume handling are mutually exclusive, so turning on both is
        /// refused with a message.
        /// </summary>
        public override bool save_from_controls_childs(CFormRuleOpEdit op_form, byte func1, byte func2, byte func3, PsDb db_conn, RCRule p_rule)
        {
            op_form.get_input_cb(3, ref use_cab);
            op_form.get_input_cb(4, ref use_multy_volume);
            if (use_cab && use_multy_volume)
            {
                base_utils.ShowErrorMessage("Нельзя одновременно задействовать 2 флага!", "");
                return false;
            }
    
            return true;
        }
        /// <summary>
        /// The element names must match those read in load_from_xml, and bool.ToString writes
        /// "True" or "False".
        /// </summary>
        public override string pack_to_xml(bool hash_mode = false)
        {
            string res_str = "";
            res_str = "<" + get_real_type_name() + ">\r\n";

            res_str += "<flag_in_files_removed>" + flag_in_files_removed.ToString() + "</flag_in_files_removed>\r\n";
            res_str += "<flag_may_block_process>" + flag_may_block_process.ToString() + "</flag_may_block_process>\r\n";
            res_str += "<use_cab>" + use_cab.ToString() + "</use_cab>\r\n";
            res_str += "<use_multy_volume>" + use_multy_volume.ToString() + "</use_multy_volume>\r\n";

            if (input_params != null)
            {
                for (int i = 0; i < input_params.Length; ++i)
                {
                    res_str += input_params[i].pack_to_xml("input_params", hash_mode);
                    res_str += "\r\n";
                }
            }

            if (result != null)
            {
                res_str += result.pack_to_xml("result", hash_mode);
                res_str += "\r\n";
            }

            res_str += "</" + get_real_type_name() + ">\r\n";

            return res_str;
        }
        /// <summary>
        /// Rebuilds flags and descriptors from XML written by pack_to_xml, filling input slots in
        /// document order.
        /// </summary>
        public override void load_from_xml(String xml_str)
        {
            int inp_i = 0;
            // Cleared first, so a document with no result descriptor, or an empty one, leaves
            // result null.
            result = null;

            if (xml_str.Trim() == "")
            {
                return;
            }
            XmlDocument doc = new XmlDocument();
            StringReader str_reader = new StringReader(xml_str);
            doc.Load(str_reader);
            // The first element named after the real type; if none exists the indexer gives null
            // and loading stops.
            XmlNode node_type = doc.GetElementsByTagName(get_real_type_name())[0];
            if (node_type == null)
            {
                return;
            }
            XmlElement node_el = null;

            // use_cab falls back to false when absent, while use_multy_volume keeps its current
            // value unless its element is present.
            use_cab = false;
            for (int i = 0; i < node_type.ChildNodes.Count; ++i)
            {
                node_el = (XmlElement)node_type.ChildNodes[i];
                if (node_el.Name == "flag_in_files_removed")
                {
                    flag_in_files_removed = (node_el.InnerText == "True");
                }
                if (node_el.Name == "flag_may_block_process")
                {
                    flag_may_block_process = (node_el.InnerText == "True");
                }
                
                if (node_el.Name == "use_cab")
                {
                    use_cab = (node_el.InnerText == "True");
                }
                if (node_el.Name == "use_multy_volume")
                {
                    // Boolean.Parse accepts "True"/"False" in any case but throws FormatException
                    // on other text, unlike the exact "True" comparisons above.
                    use_multy_volume = Boolean.Parse(node_el.InnerText);
                }

                if (node_el.Name == "RCOpArgDescriptor")
                {
                    if (node_el.GetAttribute("field_name") == "input_params")
                    {
                        RCOpArgDescriptor op_arg = null;
                        op_arg = new RCOpArgDescriptor(node_el.OuterXml);

                        if (inp_i < input_params.Length)
                        {
                            input_params[inp_i++] = op_arg;
                        }
                    }
                    if (node_el.GetAttribute("field_name") == "result")
                    {
                        result = new RCOpArgDescriptor(node_el.OuterXml);
                    }

                    // result_secondary is only replaced when it is already non-null on this
                    // instance.
                    if (node_el.GetAttribute("field_name") == "result_secondary")
                    {
                        if (result_secondary != null)
                        {
                            result_secondary = new RCOpArgDescriptor(node_el.OuterXml);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Finds the volume parts of an ARJ set that sit next to the given archive. For
        /// "d\data.arj" with "data.a01" and "data.a02" in the same folder, it returns data.arj
        /// followed by the parts, in the order Directory.GetFiles gives them. It returns an empty
        /// list when no parts exist.
        /// </summary>
        protected List<string> check_if_have_multy_volume(string source_arch) {
            List<string> res_ar = new List<string>();
            string dir_name = Path.GetDirectoryName(source_arch);
            // The ? wildcards also match letters, so the loop below keeps only extensions of ".a"
            // plus two digits.
            string s_substr = Path.GetFileNameWithoutExtension(source_arch) + ".a??";

            string[] str_found = Directory.GetFiles(dir_name, s_substr, SearchOption.TopDirectoryOnly);
            for(int i=0;i<str_found.Length;++i) {
                string i_s_e = Path.GetExtension(str_found[i]).ToLower();
                if(i_s_e.Length != 4) {
                    continue;
                }
                if(i_s_e[0] != '.'
                    || i_s_e[1] != 'a'
                    || (!char.IsDigit(i_s_e[2]))
                    || (!char.IsDigit(i_s_e[3]))) {
                    continue;
                }
                res_ar.Add(str_found[i]);
            }
            // The given archive goes first, but only when at least one part was found, so callers
            // can test Count for a multi-volume set.
            if(res_ar.Count > 0)
            {
                res_ar.Insert(0, source_arch);
            }
            return res_ar;
        }


        /// <summary>
        /// Filters volume parts out of the input list, then lists every archive's entries so the
        /// processor can build output names, then extracts each entry to its mapped output. Errors
        /// are logged per archive, and with backup mode on they are skipped.
        /// </summary>
        public override bool try_run(RCWorkContext context, RCStrProcessor s_proc, RCFileRecoverer f_recvr, bool is_background_mode)
        {
            bool is_op_success = false;
            s_proc.reset_for_new_op();

            s_proc.fill_input_runtime_values(input_params, get_op_name(), flag_in_files_removed, flag_may_block_process, f_recvr, null, null, null);

            string[] in_names;
            input_params[0].get_rt_values(out in_names);
            // When input is not CAB, names ending in ".a" plus two digits (such as "data.a01") are
            // treated as volume parts. They are removed from the list, because they are reached
            // through their first-volume archive.
            if(!use_cab && in_names != null && in_names.Length > 0) {
                int new_len = 0;
                String[] i_new_list = new string[in_names.Length];
                for(int i = 0; i < in_names.Length; ++i) {
                    string i_s_e=Path.GetExtension(in_names[i]).ToLower();
                    if(i_s_e.Length != 4) {
                        i_new_list[new_len++] = in_names[i];
                        continue;
                    }
                    if(i_s_e[0] != '.'
                        || i_s_e[1] != 'a'
                        || !char.IsDigit(i_s_e[2])
                        || !char.IsDigit(i_s_e[3])) {
                        i_new_list[new_len++] = in_names[i];
                        continue;
                    }
                    // Sets the instance field, not a local variable, so the multi-volume lookup
                    // runs for every archive in this run and the field stays set afterwards.
                    use_multy_volume = true;
                    continue;
                }
                // Compacts the list only if something was removed. For example, [x.arj, x.a01]
                // becomes [x.arj] with new_len 1.
                if(new_len < in_names.Length)
                {
                    in_names = i_new_list;
                    Array.Resize(ref in_names, new_len);
                }
            }

            // Maps an archive path to the full paths of files already extracted from its volume
            // set, for use in the second pass.
            SortedList<string, List<string>> add_mult_data = new SortedList<string, List<string>>();
            if (in_names != null && in_names.Length > 0)
            {
                try {
                    context.inc_succ_op_count();
                    context.flush_virtual_events();

                    string[] out_names = null;
                    for (int i = 0; i < in_names.Length; ++i)
                    {
                        if (use_multy_volume) {
                            List<string> mult_vol_files = check_if_have_multy_volume(in_names[i]);
                            if(mult_vol_files.Count > 0) {
                                string i_msg = "";
                                // Multi-volume sets are extracted during the listing pass. Only a
                                // non-empty result is recorded; otherwise the archive falls
                                // through to the single-file handling below.
                                List<string> ext_result = CRMyArj.UnarjFilesMultyVolume(mult_vol_files, out i_msg);
                                if(ext_result.Count > 0) {
                                    List<string> i_res_list = new List<string>();
                                    for(int j = 0; j < ext_result.Count; ++j) {
                                        i_res_list.Add(Path.GetFileName(ext_result[j]));
                                    }
                                    // The stored list keeps the full extracted paths for copying,
                                    // while the processor only gets the file names for building
                                    // output names.
                                    add_mult_data[in_names[i]] = ext_result;
                                    s_proc.addArchVal(in_names[i], i_res_list);                                    
                                    continue;
                                }
                            }
                        }

                        // A .zst file holds a single stream, so its one entry is listed under the
                        // archive's own file name.
                        if(Path.GetExtension(in_names[i]).ToLower() == ".zst") {
                            s_proc.addArchVal(in_names[i], new List<string>{Path.GetFileName(in_names[i]) });
                        } else {
                            CRMyArj my_arj= null;
                            if(use_cab) {
                                // The archive is opened with false only to read entry names here;
                                // the second pass opens it again with true to extract.
                                my_arj = new CRMyArj(in_names[i], false, SevenZipExtractor.SevenZipFormat.Cab);
                            } else {
                                my_arj = new CRMyArj(in_names[i], false);
                            }

                            List<string> ext_list = new List<string>();
                            my_arj.get_f_names(out ext_list, false);

                            s_proc.addArchVal(in_names[i], ext_list);
                            my_arj.dispose();
                        }
                    }


                    // Expands the result mask over every entry registered through addArchVal,
                    // producing the full list of output paths.
                    s_proc.fill_res_value(result, RCStrProcessor.EnStrProcType.STR_PROC_TYPE_FUNARJ, 0, null);
                    result.get_rt_values(out out_names);
                    // Second pass: is_op_success is set to true for each archive, so after the
                    // loop it reflects the last archive that was handled.
                    for (int i = 0; i < in_names.Length; ++i)
                    {
                        is_op_success = true;
                        List<string> sub_res_list=new List<string>();

                        try
                        {
                            List<int> out_indexes = new List<int>();
                            // Positions in out_names reserved for this archive's entries, in entry
                            // order.
                            s_proc.get_indexes_for_input_arch(in_names[i], out out_indexes);

                            string f_used_dir_name = "";
                            if (add_mult_data.ContainsKey(in_names[i])) {
                                List<string> e_arr = add_mult_data[in_names[i]];
                                // The number of extracted files must equal the number of reserved
                                // outputs, or entries would land on the wrong names.
                                if(e_arr.Count != out_indexes.Count) {
                                    throw new RexBaseException("Внутрення ошибка выполнения правила", true);
                                }
                                for(int j = 0; j < e_arr.Count; ++j) {
                                    int omd_ix = out_indexes[j];
                                    // Copies with overwrite, so an existing output file is
                                    // replaced.
                                    File.Copy(e_arr[j], out_names[omd_ix], true);
                                    sub_res_list.Add(out_names[omd_ix]);
                                    s_proc.add_result_stat(out_names[omd_ix]);
                                    f_used_dir_name = Path.GetDirectoryName(e_arr[j]);
                                }
                                // Removes, with all contents, the folder of the last extracted
                                // file. add_mult_data only holds non-empty lists, so the path is
                                // set by this point.
                                Directory.Delete(f_used_dir_name, true);
                            } else
                            {
                                if (Path.GetExtension(in_names[i]).ToLower() == ".zst")
                                {
                                    // A .zst archive needs exactly one reserved output, and only
                                    // the first index is used.
                                    if(out_indexes.Count == 0) {
                                        throw new SystemException("out_indexes size=0");
                                    }
                                    Int32 i_mdi = out_indexes[0];

                                    // The decompressed stream is copied into the output file, and
                                    // both files are closed once the copy finishes.
                                    FileStream i_st = File.OpenRead(in_names[i]);
                                    FileStream o_st = File.Create(out_names[i_mdi]);
                                    using (var decompressor = new ZstdSharp.DecompressionStream(i_st))
                                    {
                                        decompressor.CopyTo(o_st);
                                    }
                                    i_st.Close();
                                    i_st.Dispose();
                                    o_st.Flush();
                                    o_st.Close();
                                    o_st.Dispose();

                                    sub_res_list.Add(out_names[i_mdi]);
                                    s_proc.add_result_stat(out_names[i_mdi]);
                                } else
                                {
                                    CRMyArj my_arj = null;
                                    if (use_cab)
                                    {
                                        my_arj = new CRMyArj(in_names[i], true, SevenZipExtractor.SevenZipFormat.Cab);
                                    }
                                    else
                                    {
                                        my_arj = new CRMyArj(in_names[i], true);
                                    }
                                    // The entry count seen when extracting must match the count
                                    // listed in the first pass.
                                    if (my_arj.get_count() != out_indexes.Count)
                                    {
                                        throw new RexBaseException("Внутрення ошибка выполнения правила", true);
                                    }
                                    for (int gg = 0; gg < my_arj.get_count(); ++gg)
                                    {
                                        int real_out_ix = out_indexes[gg];
                                        string t_dest = out_names[real_out_ix];
                                        // Entry gg goes to the output reserved at position gg for
                                        // this archive.
                                        my_arj.extract_file_by_num(gg, t_dest);
                                        sub_res_list.Add(t_dest);
                                        s_proc.add_result_stat(out_names[real_out_ix]);
                                    }
                                    my_arj.dispose();
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            // Any failure of one archive is logged with its name. In backup mode
                            // the loop moves to the next archive; otherwise the context gets the
                            // error and the loop stops with is_op_success false.
                            is_op_success = false;
                            string error_message = ex.Message;

                            new REventRuleFileError(f_recvr, context, error_message, in_names[i]).log();
                            if (context.get_rule_use_file_backup())
                            {
                                is_op_success = true;
                                // continue also skips the REventFUNARJOp log line for the failed
                                // archive.
                                continue;
                            }

                            context.set_last_rule_end_res(
                                RCWorkContext.ELastRuleEndRes.LAST_RULE_RES_WAS_ERROR, error_message);
                            break;
                        }

                        new REventFUNARJOp(context, this, sub_res_list, in_names[i]).log();
                    }
                    // Inputs are deleted here only when unpacking succeeded, so nothing is deleted
                    // after a break on error. The volume parts removed from the list earlier are never
                    // deleted.
                    for (int i = 0; i < in_names.Length; ++i)
                    {
                        if (flag_in_files_removed && is_op_success && System.IO.File.Exists(in_names[i]))
                        {
                            // With file backup on, removal goes through the recoverer's
                            // make_safe_delete instead of File.Delete.
                            if (context.get_rule_use_file_backup())
                            {
                                f_recvr.make_safe_delete(in_names[i]);
                            }
                            else
                            {
                                System.IO.File.Delete(in_names[i]);
                            }
                        }
                    }
                    if (flag_in_files_removed && is_op_success)
                    {
                        // One deletion event is generated for the whole filtered input list.
                        REventFileDel.REventFileDel_generate(in_names, context);
                    }
                } catch (SystemException ex_extr) {
                    // Catches failures from the listing pass and from mask expansion, which the
                    // per-archive catch does not cover, and reports them as a rule error.
                    RexBaseException ex_int = new RexBaseException(ex_extr);
                    is_op_success = false;

                    f_recvr.set_input_rule_files_reason_text(ex_extr.Message);
                    context.set_last_rule_end_res(
                        RCWorkContext.ELastRuleEndRes.LAST_RULE_RES_WAS_ERROR, ex_extr.Message);
                }
            }
            else
            {
                // With no archives left after filtering, a blocking operation fails with the
                // no-new-operation result, and a non-blocking one reports success.
                if (flag_may_block_process)
                {
                    is_op_success = false;
                    context.set_last_rule_end_res(
                        RCWorkContext.ELastRuleEndRes.LAST_RULE_RES_NO_NEW_OP, "");
                }
                else
                {
                    is_op_success = true;
                }
            }
            // end_op runs on every path, including after errors and empty input.
            s_proc.end_op();

            return is_op_success;
        }
    }
}
