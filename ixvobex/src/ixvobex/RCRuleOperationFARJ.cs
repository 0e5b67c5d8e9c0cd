/*
 * Packs a list of files into archives, one batch at a time, as a rule operation with three inputs
 * and a file-mask result. Settings are saved to XML and loaded back through the base class
 * interface, and the edit form fills and reads two option checkboxes by position. At run time,
 * try_run resolves the inputs through the string processor. It then walks the file list and closes
 * a batch when it reaches the file count, when the next file would break the size limit, or at the
 * last file. The destination name of each batch comes from the result mask, and its extension
 * picks CAB, ZIP, ZST or ARJ. After a successful run the inputs may be deleted.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.IO;
using System.Xml;


//==========FARJ

namespace ixvobex{
/// <summary>
/// Rule operation whose two flags add to the base parameters: multi-volume ARJ output and CAB
/// output.
/// </summary>
class RCRuleOperationFARJ : RCRuleOperationBase
{
    /// <summary>
    /// When set, the size limit is not used to split batches; it goes to ArjFiles as a volume size
    /// instead, and CAB, .zip and .zst destinations are rejected.
    /// </summary>
    protected bool use_volumes = false;
    /// <summary>
    /// When set, every batch is written with CabFiles, whatever the destination extension.
    /// </summary>
    protected bool use_cab = false;

    public RCRuleOperationFARJ()
    {
        op_name_idx = 7;
        // Help text shown for the operation: the three inputs (file list, batch count, size limit
        // in MB) and a list-type file result built from the destination mask.
        op_info = "FARJ\r\n - архивирование нескольких файлов сериями по S в архивные файлы\r\nВходные параметры:\r\n"
            + " параметр 1 - список файлов.\r\n    Тип:Файловый, список.\r\n"
            + " параметр 2 - размер серии(не более чем).\r\n    Тип:Числовой.\r\n"
            + " параметр 3 - ограничение в размере(не более чем Мб).\r\n    Тип:Числовой.\r\n"
            + "Результат:\r\n    Тип:Файловый, список.\r\n  путь назначения. задаётся\r\n"
            + "  через <RES_NAME>,<RES_EXT>";
        // The order of the three descriptors matters, because try_run reads index 0 as the file
        // list, index 1 as the batch count text and index 2 as the megabyte limit text.
        input_params = new RCOpArgDescriptor[3];
        input_params[0] = new RCOpArgDescriptor();
        input_params[0].arg_info = "входной список файлов. (маска)";
        input_params[0].arg_name = "Входной список файлов";
        input_params[0].arg_type = RCOpArgType.OP_ARG_TYPE_FILE;
        input_params[0].is_file_type = true;
        input_params[0].is_list = true;

        input_params[1] = new RCOpArgDescriptor();
        input_params[1].arg_info = "Максимальное количество файлов на один архивный файл (не более чем).";
        input_params[1].arg_name = "Количество файлов на архив";
        input_params[1].arg_type = RCOpArgType.OP_ARG_TYPE_NUMBER;
        input_params[1].is_file_type = true;
        input_params[1].is_list = true;

        input_params[2] = new RCOpArgDescriptor();
        input_params[2].arg_info = "Лимит обьема (в Мб).";
        input_params[2].arg_name = "Лимит обьема (в Мб).";
        input_params[2].arg_type = RCOpArgType.OP_ARG_TYPE_NUMBER;
        input_params[2].is_file_type = true;
        input_params[2].is_list = true;

        // The result mask is evaluated once per batch, using the first file of that batch, to
        // produce one archive name.
        result = new RCOpArgDescriptor();
        result.arg_info = "маска файла пути назначения ";
        result.arg_name = "маска файла пути назначения";
        result.arg_type = RCOpArgType.OP_ARG_TYPE_FILE;
        result.is_list = true;

        // By default the inputs are removed after success, and an empty input list ends the rule
        // with the no-new-operation result.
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
    /// Element names written here must match those checked in load_from_xml, and bool.ToString
    /// produces the "True" text that the loader compares against.
    /// </summary>
    public override String pack_to_xml(bool hash_mode = false)
    {
        string res_str = "";
        res_str = "<" + get_real_type_name() + ">\r\n";

        res_str += "<flag_in_files_removed>" + flag_in_files_removed.ToString() + "</flag_in_files_removed>\r\n";
        res_str += "<flag_may_block_process>" + flag_may_block_process.ToString() + "</flag_may_block_process>\r\n";
        res_str += "<use_volumes>" + use_volumes.ToString() + "</use_volumes>\r\n";
        res_str += "<use_cab>" + use_cab.ToString() + "</use_cab>\r\n";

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
    /// Rebuilds flags and descriptors from XML written by pack_to_xml; unknown elements are
    /// ignored.
    /// </summary>
    public override void load_from_xml(String xml_str)
    {
        // Counts input descriptors in document order, and any beyond the three slots are dropped.
        int inp_i = 0;
        // Cleared first, so a document with no result descriptor, or an empty one, leaves result
        // null.
        result = null;

        if (xml_str.Trim() == "")
        {
            return;
        }
        XmlDocument doc = new XmlDocument();
        StringReader str_reader = new StringReader(xml_str);
        doc.Load(str_reader);
        // Takes the first element named after the real type; the indexer returns null when none
        // exists, which ends loading early.
        XmlNode node_type = doc.GetElementsByTagName(get_real_type_name())[0];
        if (node_type == null)
        {
            return;
        }
        XmlElement node_el = null;

        // use_cab falls back to false when its element is absent, while use_volumes keeps whatever
        // value the instance already had.
        use_cab = false;
        for (int i = 0; i < node_type.ChildNodes.Count; ++i)
        {
            // Every child of the type element is cast to XmlElement, so the document is expected
            // to hold only elements there.
            node_el = (XmlElement)node_type.ChildNodes[i];
            if (node_el.Name == "flag_in_files_removed")
            {
                flag_in_files_removed = (node_el.InnerText == "True");
            }
            if (node_el.Name == "flag_may_block_process")
            {
                flag_may_block_process = (node_el.InnerText == "True");
            }

            if (node_el.Name == "use_volumes")
            {
                use_volumes = (node_el.InnerText == "True");
            }
            if (node_el.Name == "use_cab")
            {
                use_cab = (node_el.InnerText == "True");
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

                if (node_el.GetAttribute("field_name") == "result_secondary")
                {
                    // result_secondary is only replaced when it is already non-null on this
                    // instance.
                    if (result_secondary != null)
                    {
                        result_secondary = new RCOpArgDescriptor(node_el.OuterXml);
                    }
                }
            }
        }
    }
    /// <summary>
    /// The copy gets the base parameters through copy_base_class_params_from plus both archive
    /// flags.
    /// </summary>
    public override RCRuleOperationBase create_copy()
    {
        RCRuleOperationFARJ res_op = new RCRuleOperationFARJ();
        res_op.copy_base_class_params_from(this);
        res_op.use_volumes = use_volumes;
        res_op.use_cab = use_cab;
        return res_op;
    }
    /// <summary>
    /// Checkbox positions 5 and 7 must stay in step with the get_input_cb calls in
    /// save_from_controls_childs.
    /// </summary>
    public override void init_controls(CFormRuleOpEdit op_form)
    {
        op_form.Text = get_sdt_form_capture(op_form.op_n_pos);
        op_form.init_base_geometry(0);
        op_form.fill_extra_params_panel();
        op_form.fill_input_agr_ctrl(input_params[0], 1, false, false, false, null, null);
        op_form.fill_input_agr_ctrl(input_params[1], 2, false, false, false, null, null);
        op_form.fill_input_agr_ctrl(input_params[2], 3, true, false, false, null, null);
        op_form.fill_input_cb(5, "При превышении лимита обьема - создавать многотомный архив", use_volumes, true);
        op_form.fill_input_cb(7, "выходной формат - CAB", use_cab, true);
        op_form.fill_result_panel(result);
    }
    /// <summary>
    /// Reads the two checkboxes back and then checks option combinations in order; the first
    /// failure shows a message and returns false.
    /// </summary>
    public override bool save_from_controls_childs(CFormRuleOpEdit op_form, byte func1, byte func2, byte func3, PsDb db_conn, RCRule p_rule)
    {
        op_form.get_input_cb(5, ref use_volumes);
        op_form.get_input_cb(7, ref use_cab);
        // Multi-volume output needs a size limit to use as the volume size.
        if (input_params[2].get_filled_text() == "" && use_volumes)
        {
            base_utils.ShowErrorMessage("Необходимо задать лимит обьема в Мб!", "");
            return false;
        }
        if (use_volumes && use_cab)
        {
            base_utils.ShowErrorMessage("Опция многотомного архива для CAB файлов - не применима!", "");
            return false;
        }
        string res_swd = result.get_filled_text();
        int serie_size;
        // A count that cannot be parsed counts as 0, which the .zst check below then rejects.
        if (!Int32.TryParse(input_params[1].get_filled_text(), out serie_size))
        {
            serie_size = 0;
        }
        // A .zst destination holds one file per archive, so the count must be exactly 1. For
        // example, "out.ZST " with a count of 2 fails, because the name is trimmed and lowered
        // before the check.
        if (res_swd.Trim().ToLower().EndsWith(".zst") && serie_size != 1)
        {
            base_utils.ShowErrorMessage("Для архивации .zst более 1 файла - не поддерживается!", "");
            return false;
        }
        return true;
    }

    /// <summary>
    /// Resolves inputs, archives them batch by batch, logs each archive, collects result names in
    /// the string processor, and deletes inputs when configured; returns whether the step counts as
    /// successful.
    /// </summary>
    public override bool try_run(RCWorkContext context, RCStrProcessor s_proc, RCFileRecoverer f_recvr, bool is_background_mode)
    {
        bool is_op_success = false;
        // Clears the processor's per-operation state before this operation fills its own input
        // values.
        s_proc.reset_for_new_op();

        s_proc.fill_input_runtime_values(input_params, get_op_name(), flag_in_files_removed, flag_may_block_process, f_recvr,
            null, null, null);
        string[] in_names = null;
        input_params[0].get_rt_values(out in_names);

        int serie_size;
        // A count of 0 never equals the batch size after an Add, so batches are then closed only
        // by the size limit or by the last file.
        if (!Int32.TryParse(input_params[1].get_filled_text(), out serie_size))
        {
            serie_size = 0;
        }

        int volume_limitation = 0;
        // Megabytes become kilobytes, so 5 turns into 5120. Text that cannot be parsed leaves 0,
        // which turns the limit off.
        Int32.TryParse(input_params[2].get_filled_text(), out volume_limitation);
        if (volume_limitation > 0)
        {
            volume_limitation *= 1024;
        }

        // Running total of the current batch in KB. Sizes are truncated per file, so a 900-byte
        // file adds 0.
        Int64 cur_volume_sum_kb = 0;
        
        
        string res_msg = "";

        if (in_names != null && in_names.Length > 0)
        {
            try
            {
                // The success count goes up once for the whole step, before any archive is
                // written.
                context.inc_succ_op_count();
                context.flush_virtual_events();

                // Files collected for the batch that is still open.
                List<string> serie_process_files = new List<string>();

                for (int i = 0; i < in_names.Length; ++i)
                {
                    string dest_name = "";
                    string dest_ext = "";


                    // FileInfo.Length throws for a missing file; that exception reaches the
                    // SystemException catch below.
                    Int64 i_file_size_kb=new FileInfo(in_names[i]).Length/1024;
                    // Closes the open batch before the current file would push it over the limit.
                    // With a 1 MB limit (1024 KB), a batch of 600 KB plus a 600 KB file gives 1200
                    // > 1024, so the batch is archived alone. A single file bigger than the limit
                    // still forms its own batch, because the batch must be non-empty.
                    if (!use_volumes && volume_limitation > 0 && (cur_volume_sum_kb + i_file_size_kb > volume_limitation) && (serie_process_files.Count>0))
                    {
                        // The archive name comes from the result mask applied to the first file's
                        // name in the batch.
                        s_proc.fill_res_value(result, RCStrProcessor.EnStrProcType.STR_PROC_TYPE_N_ON_X, 0, new RCRuntimeStore(
                            Path.GetFileName(serie_process_files[0]), (RCFormTag)null));
                        result.get_rt0_value(out dest_name);
                        dest_ext = Path.GetExtension(dest_name).ToLower();

                        // The format choice here matches the end-of-batch branch below, minus the
                        // volume checks, because this branch only runs when use_volumes is off.
                        if (use_cab)
                        {
                            is_op_success = CRMyArj.CabFiles(serie_process_files, dest_name, out res_msg);
                        }
                        else
                        if (dest_ext == ".zip")
                        {
                            is_op_success = CRMyArj.ZipFiles(serie_process_files, dest_name, out res_msg);
                        }
                        else
                        if (dest_ext == ".zst")
                        {
                            is_op_success = CRMyArj.ZstFiles(serie_process_files, dest_name, out res_msg);
                        }
                        else
                        {
                            is_op_success = CRMyArj.ArjFiles(serie_process_files, dest_name, out res_msg, 0, null);
                        }

                        if (!is_op_success)
                        {
                            new REventRuleFileError(f_recvr, context, res_msg, serie_process_files).log();
                            // With file backup on, a failed batch is logged, dropped and skipped,
                            // and the current file starts a new batch. Without backup the whole step
                            // stops at the first failure.
                            if (context.get_rule_use_file_backup())
                            {
                                is_op_success = true;
                                serie_process_files.Clear();
                                cur_volume_sum_kb = 0;
                                // The current file is then added below as the first of a new batch.
                            }
                            else
                            {
                                context.set_last_rule_end_res(
                                    RCWorkContext.ELastRuleEndRes.LAST_RULE_RES_WAS_ERROR, res_msg);
                                break;
                            }
                        }
                        else
                        {
                            // Only a successful archive is logged as an operation and added to the
                            // result statistics.
                            new REventFARJOp(context, this, serie_process_files, dest_name, null).log();
                            s_proc.add_result_stat(dest_name);
                        }
                        // The batch and its size are reset after success or after a skipped
                        // failure, so the current file starts a fresh batch.
                        serie_process_files.Clear();
                        cur_volume_sum_kb = 0;
                    }


                    //добавляем очередной файл с определённым именем
                    serie_process_files.Add(in_names[i]);
                    // The current file is always added after any flush above, so the batch is
                    // never empty past this point.
                    cur_volume_sum_kb += i_file_size_kb;

                    bool needProcessing = false;
                    // With a count of 3 and 7 files, batches close after files 3, 6 and 7, giving
                    // 3, 3 and 1 files.
                    if (serie_process_files.Count == serie_size || i == in_names.Length - 1)
                    {
                        needProcessing = true;
                    }

                    if(needProcessing) {
                        List<string> sub_res_list = new List<string>();
                        RCRuntimeStore runtimeStore = null;
                        // Always true here, because a file was just added; the store carries the
                        // first file's name for the result mask.
                        if (serie_process_files.Count > 0) {
                            runtimeStore = new RCRuntimeStore(
                                Path.GetFileName(serie_process_files[0]), (RCFormTag)null);
                        }
                        s_proc.fill_res_value(result, RCStrProcessor.EnStrProcType.STR_PROC_TYPE_N_ON_X, 0, runtimeStore);
                        result.get_rt0_value(out dest_name);
                        dest_ext = Path.GetExtension(dest_name).ToLower();


                        if (use_cab)
                        {
                            // This throw and the two like it below are caught by the outer
                            // SystemException handler and reported as a rule error.
                            if (use_volumes)
                            {
                                throw new SystemException(@"для CAB-архивов многотомность не предусмотрена!");
                            }

                            is_op_success = CRMyArj.CabFiles(serie_process_files, dest_name, out res_msg);
                        }
                        else
                            if (dest_ext==".zip")	//вместо преобразования в архив ARJ делаем zip (на базе sharp zip lib)
                        {
                            if (use_volumes)
                            {
                                throw new SystemException(@"для формата .zip многотомные архивы не поддерживаются!");
                            }

                            is_op_success = CRMyArj.ZipFiles(serie_process_files, dest_name, out res_msg);
                        }
                        else
                            if (dest_ext == ".zst")
                            {
                                if (use_volumes)
                                {
                                    throw new SystemException(@"для формата .zst многотомные архивы не поддерживаются!");
                                }

                                is_op_success = CRMyArj.ZstFiles(serie_process_files, dest_name, out res_msg);
                            }
                            else
                                if (!use_volumes)
                                {
                                    is_op_success = CRMyArj.ArjFiles(serie_process_files, dest_name, out res_msg, 0, null);
                                }
                                else
                                {
                                    // The KB limit becomes the ARJ volume size, and sub_res_list
                                    // receives the names of the extra volume files that ArjFiles
                                    // creates.
                                    is_op_success = CRMyArj.ArjFiles(serie_process_files, dest_name, out res_msg, volume_limitation, sub_res_list);
                                }
                        if (!is_op_success)
                        {
                            new REventRuleFileError(f_recvr, context, res_msg, serie_process_files).log();
                            // In backup mode the failed batch is dropped and continue skips the
                            // statistics, so the loop goes on with the next file.
                            if (context.get_rule_use_file_backup())
                            {
                                is_op_success = true;
                                serie_process_files.Clear();
                                cur_volume_sum_kb = 0;
                                continue;
                            }

                            context.set_last_rule_end_res(
                                RCWorkContext.ELastRuleEndRes.LAST_RULE_RES_WAS_ERROR, res_msg);
                            break;
                        }
                        else
                        {
                            new REventFARJOp(context, this, serie_process_files, dest_name, sub_res_list).log();
                        }
                        // Resets the batch after a successful archive, then records the main
                        // archive and any extra volumes as results.
                        cur_volume_sum_kb = 0;
                        serie_process_files.Clear();
                        s_proc.add_result_stat(dest_name);

                        for (int j = 0; j < sub_res_list.Count; ++j)
                        {
                            s_proc.add_result_stat(sub_res_list[j]);
                        }
                    }
                    
                }
                // is_op_success holds the outcome of the last archive call, or true where a
                // failure was skipped in backup mode; only then are inputs removed.
                if(is_op_success) {
                    for(int j=0;j<in_names.Length;++j) {
                        if(flag_in_files_removed && System.IO.File.Exists(in_names[j])) {
                            // With file backup on, removal goes through the recoverer's
                            // make_safe_delete rather than File.Delete.
                            if(context.get_rule_use_file_backup()) {
                                f_recvr.make_safe_delete(in_names[j]);
                            } else {
                                System.IO.File.Delete(in_names[j]);
                            }
                        }
                    }
                    if(flag_in_files_removed) {
                        // One deletion event is generated for the whole input list after the loop.
                        REventFileDel.REventFileDel_generate(in_names, context);
                    }
                }
                is_op_success = true;
            }
            catch (SystemException ex)
            {
                RexBaseException ex_int = new RexBaseException(ex);

                // Reached for IO failures and for the format/volume throws above; the message goes
                // both to the recoverer and to the context's last rule result.
                is_op_success = false;
                f_recvr.set_input_rule_files_reason_text(ex.Message);
                context.set_last_rule_end_res(RCWorkContext.ELastRuleEndRes.LAST_RULE_RES_WAS_ERROR, ex.Message);
            }
        }
        else
        {
            // With no input files, a blocking operation fails with the no-new-operation result,
            // and a non-blocking one reports success.
            if (flag_may_block_process)
            {
                is_op_success = false;
                context.set_last_rule_end_res(RCWorkContext.ELastRuleEndRes.LAST_RULE_RES_NO_NEW_OP, "");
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
