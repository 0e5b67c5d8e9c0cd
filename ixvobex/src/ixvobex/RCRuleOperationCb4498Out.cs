/*
 * Defines a rule operation that packs input files into archives with Cb4498OutContext for a sender
 * and a recipient contact. When the send mode converts to stage 0 it copies each archive to the
 * result folder, and it keeps backup copies under the result_secondary mask. Two extra options,
 * save_tr_archives and es_files_in_archs, are stored as XML child elements, copied by create_copy
 * and bound to checkboxes 9 and 10 of the editor form. With es_files_in_archs set, try_run calls
 * arch_next once per input file. Otherwise the context draws files from the source enumerator and
 * reports which files each archive holds. Input files are deleted after their archive is handled.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.IO;

namespace ixvobex
{
    /// <summary>
    /// обработка файлов по 4498-у на отправку
    /// </summary>
    class RCRuleOperationCb4498Out : RCRuleOperationBase
    {
        /// <summary>
        /// Copied into op_name_idx by the constructor, and so carried by the copies that
        /// create_copy makes.
        /// </summary>
        public const int OP_NAME_INDEX = 50;

        /// <summary>
        /// сохранять резервные копии
        /// </summary>
        protected bool save_tr_archives = true;

        /// <summary>
        /// грузить файлы из транспортных архивов - по умолчанию - заполняет архивы по 4498-у и выгружает сами архивы
        /// </summary>
        protected bool es_files_in_archs = false;

        /// <summary>
        /// The six descriptors are addressed by index everywhere else: 0 files, 1 sender, 2
        /// recipient, 3 bank code, 4 branch number, 5 send mode. Indexes 3 and 4 are length-checked
        /// at save time. Index 5 decides both the extra node check on save and stage_n at run time.
        /// </summary>
        public RCRuleOperationCb4498Out()
        {
            //
            op_name_idx = OP_NAME_INDEX;
            //
            op_info = "CB_4498_OUT\r\n" +
                " - обработка файлов по 4498-у на отправку\r\n" +
                "Входные параметры:\r\n" +
                " параметр 1 - список файлов.\r\n" +
                "    Тип:Файловый, список.\r\n" +
                " параметр 2 - банк отправитель СКЗИ-абонент.\r\n" +
                "    Тип:Контакт\r\n" +
                " параметр 3 - абонент получатель СКЗИ (Ту БР).\r\n" +
                "    Тип:Контакт\r\n" +
                " параметр 4 - рег-но банка (4 цифры).\r\n" +
                "    Тип:строковый.\r\n" +
                " параметр 5 - рег-но филиала (4 цифры).\r\n" +
                "    Тип:строковый.\r\n" +
                " параметр 6 - режим отправки.\r\n" +
                "    Тип:множество значений.\r\n" +
                "Результат:\r\n" +
                "    Тип:Файловый, список.\r\n" +
                "  путь назначения. задаётся\r\n" +
                "  через <RES_NAME>,<RES_EXT>";
            //
            input_params = new RCOpArgDescriptor[6];
            // save_from_controls_childs accepts the settings only when the input mask carries a
            // delay of at least 20 seconds.
            input_params[0] = new RCOpArgDescriptor();
            input_params[0].arg_info = "входной список файлов. (маска)";
            input_params[0].arg_name = "Входной список файлов";
            input_params[0].arg_type = RCOpArgType.OP_ARG_TYPE_FILE;
            input_params[0].is_file_type = true;
            input_params[0].is_list = true;
            //
            input_params[1] = new RCOpArgDescriptor();
            // try_run looks this code up with get_scontact_by_strcode and stores the contact as
            // b_contact.
            input_params[1].arg_info = "абонент-отправитель";
            input_params[1].arg_name = "абонент-отправитель";
            input_params[1].arg_type = RCOpArgType.OP_ARG_TYPE_AB_CRYPT;
            input_params[1].is_file_type = false;
            input_params[1].is_list = false;
            //
            input_params[2] = new RCOpArgDescriptor();
            // try_run looks this code up the same way but stores the contact as from_bk_att.
            input_params[2].arg_info = "абонент-получатель";
            input_params[2].arg_name = "абонент-получатель";
            input_params[2].arg_type = RCOpArgType.OP_ARG_TYPE_AB_CRYPT;
            input_params[2].is_file_type = false;
            input_params[2].is_list = false;
            //
            input_params[3] = new RCOpArgDescriptor();
            // Must be exactly 4 characters at save time; try_run passes it as own_cb_filial_n.
            input_params[3].arg_info = "регистрац.номер банка (4 цифр.)";
            input_params[3].arg_name = "код банка";
            input_params[3].arg_type = RCOpArgType.OP_ARG_TYPE_STRING;
            input_params[3].is_file_type = false;
            input_params[3].is_list = false;
            //
            input_params[4] = new RCOpArgDescriptor();
            // Also exactly 4 characters; try_run passes it as own_cb_internal_n.
            input_params[4].arg_info = "номер филиала (4 цифр.)";
            input_params[4].arg_name = "номер филиала";
            input_params[4].arg_type = RCOpArgType.OP_ARG_TYPE_STRING;
            input_params[4].is_file_type = false;
            input_params[4].is_list = false;
            //
            input_params[5] = new RCOpArgDescriptor();
            input_params[5].arg_info = "режим отправки";
            input_params[5].arg_name = "режим отправки";
            input_params[5].arg_type = RCOpArgType.OP_ARG_TYPE_STRING;
            input_params[5].is_file_type = false;
            input_params[5].is_list = false;
            // Pre-filled with flow name 0, the mode for which save_from_controls_childs skips the
            // out-node check.
            input_params[5].fill_param_value(lkcb_workflow.EDocRFoivWorkFlowType.str_flow_name(0));
            //
            result = new RCOpArgDescriptor();
            // try_run resolves this per archive when stage_n is 0, and only the directory part of
            // the resolved path is used.
            result.arg_info = "Путь выгрузки файлов архивных файлов на отправку по 4498-у";
            result.arg_name = "Путь выгрузки архивных файлов";
            result.arg_type = RCOpArgType.OP_ARG_TYPE_FILE;
            result.is_list = true;
            //
            result_secondary = new RCOpArgDescriptor();
            // When this is left empty, no backup copies of inputs or archives are made. When
            // filled, it is resolved once for each file to back up and must yield exactly one
            // path.
            result_secondary.arg_info = "бэкап полученных файлов-ответов, маска пути файлов";
            result_secondary.arg_name = "бэкап полученных файлов-ответов, маска пути файлов";
            result_secondary.arg_type = RCOpArgType.OP_ARG_TYPE_FILE;
            result_secondary.is_list = true;
            //
            flag_in_files_removed = true;
            // Both flags start true. flag_in_files_removed decides whether inputs are deleted
            // after archiving, and flag_may_block_process decides the result when no input files
            // are found.
            flag_may_block_process = true;
        }

        /// <summary>
        /// перегрузка для доп параметров
        /// </summary>
        /// <param name="elem_name"></param>
        /// <param name="elem_val"></param>
        public override void load_xml_process_child_elem(string elem_name, string elem_val)
        {
            // Names are matched exactly, other elements are ignored, and a blank value keeps the
            // field's current value. Boolean.Parse accepts True or False in any letter case and
            // throws FormatException on any other text.
            if (elem_name == "save_tr_archives" && elem_val.Trim() != "")
            {
                save_tr_archives = Boolean.Parse(elem_val.Trim());
            }
            if (elem_name == "es_files_in_archs" && elem_val.Trim() != "")
            {
                es_files_in_archs = Boolean.Parse(elem_val.Trim());
            }
        }

        /// <summary>
        /// перегрузка
        /// </summary>
        /// <returns></returns>
        public override string get_xml_child_elems()
        {
            // bool.ToString writes True or False, which load_xml_process_child_elem reads back
            // with Boolean.Parse, so saved values load back unchanged.
            return "<save_tr_archives>" + save_tr_archives.ToString() + "</save_tr_archives>" + "\r\n" +
                "<es_files_in_archs>" + es_files_in_archs.ToString() + "</es_files_in_archs>";
        }

        public override bool is_RO_flag_may_block_process()
        {
            // Constant true, like the flag set in the constructor.
            return true;
        }
        public override bool is_RO_flag_in_files_removed()
        {
            return true;
        }
        //*********************************************
        /// <summary>
        /// создать копию 
        /// </summary>
        /// <returns></returns>
        public override RCRuleOperationBase create_copy()
        {
            RCRuleOperationCb4498Out new_op = new RCRuleOperationCb4498Out();
            new_op.copy_base_class_params_from(this);
            // The two option fields belong only to this class, so they are copied here after the
            // base parameters; a new field of this class needs the same kind of line.
            new_op.save_tr_archives = this.save_tr_archives;
            new_op.es_files_in_archs = this.es_files_in_archs;
            //--
            return new_op;
        }

        /// <summary>
        /// заполняет контролы
        /// </summary>
        /// <param name="op_form"></param>
        public override void init_controls(CFormRuleOpEdit op_form)
        {
            // Form positions 1 to 6 correspond to input_params[0] to [5]. The checkbox ids 9 and
            // 10 must match those read back by get_input_cb in save_from_controls_childs.
            op_form.Text = get_sdt_form_capture(op_form.op_n_pos);
            op_form.init_base_geometry(0);
            //---<дополнительные параметры>-----
            op_form.fill_extra_params_panel();
            //----------------------------
            //входные файлы
            op_form.fill_input_agr_ctrl(input_params[0], 1, false, false, false, null, null);
            //банк отправитель
            op_form.fill_input_agr_ctrl(input_params[1], 2, false, false, false, null, null);
            //абонент получатель
            op_form.fill_input_agr_ctrl(input_params[2], 3, false, false, false, null, null);
            //код банка абонента
            op_form.fill_input_agr_ctrl(input_params[3], 4, false, false, false, null, null);
            //код ффилиала банка абонента
            op_form.fill_input_agr_ctrl(input_params[4], 5, false, false, false, null, null);
            //режим отправки
            op_form.fill_input_agr_ctrl(input_params[5], 6, false, false, false, lkcb_workflow.EDocRFoivWorkFlowType.get_st_flow_list(), null);
            //"Сохранять пофайловые архивы в резервную папку"
            op_form.fill_input_cb(9, "Сохранять тр.архивы в резервную папку", this.save_tr_archives, true);
            //"Загружать ЭС из сформированных ранее архивов"
            op_form.fill_input_cb(10, "Загружать ЭС из сформированных ранее архивов", this.es_files_in_archs, false);
            // Both result panels are shown, so the backup mask can be set here or left empty.
            op_form.fill_result_panel(result);
            op_form.fill_result_secondary_panel(result_secondary);

        }

         ///<summary>
        /// 
        /// перегрузка, здесь идут проверка и сохранение специальных параметров
        /// </summary>
        /// <param name="op_form">форма-родитель</param>
        /// <param name="func1">код применяемой функции</param>
        /// <param name="func2">код применяемой функции (c)</param>
        /// <param name="func3">код применяемой функции (i)</param>
        /// <param name="db_conn">соединение с бд</param>
        /// <param name="p_rule">правило</param>
        /// <returns>true - сохранение успешно, нет - ошибка сохранения</returns>
        public override bool save_from_controls_childs(CFormRuleOpEdit op_form, byte func1, byte func2, byte func3
            , PsDb db_conn, RCRule p_rule)
        {
            string errmes = "";
            // Checked before anything else is read from the form; 20 is the minimum delay in
            // seconds that the message names.
            if (!op_form.check_delay_input_mask(20, out errmes))
            {
                base_utils.ShowErrorMessage("В маске пути входных файлов необходимо задать задержку не менее 20 сек.\r\n" +
                    "Например: C\\temp\\* << 20 sec");
                return false;
            }
            //---
            op_form.get_input_cb(9, ref save_tr_archives);
            // The checkbox values are written into the fields before the length checks below, so
            // the fields stay changed even when a later check rejects the save.
            op_form.get_input_cb(10, ref es_files_in_archs);

            // Only the length is compared: any 4 characters pass, while 3 or 5 show the message
            // and return false.
            if (input_params[3].get_filled_text().Length != 4)
            {
                base_utils.ShowErrorMessage("код банка должен быть из 4 цифр");
                return false;
            }
            if (input_params[4].get_filled_text().Length != 4)
            {
                base_utils.ShowErrorMessage("код филиала банка должен быть из 4 цифр");
                return false;
            }
            //
            if (input_params[5].get_filled_text() != lkcb_workflow.EDocRFoivWorkFlowType.str_flow_name(0))
            {
                // Any mode other than flow name 0 requires active out nodes in the database. The
                // mode named by flow 2 asks for the is_kd_cs variant of that check. A failed check
                // shows its error text and blocks the save.
                bool is_kd_cs = false;
                if (input_params[5].get_filled_text() == lkcb_workflow.EDocRFoivWorkFlowType.str_flow_name(2))
                {
                    is_kd_cs = true;
                }
                string errs = "";
                if (!RCRuleOperation4512OutDb.check_out_nodes_active_for_epvv(db_conn, is_kd_cs, out errs))
                {
                    base_utils.ShowErrorMessage(errs);
                    return false;
                }
            }
            //---

            return true;
        }

        /// <summary>
        /// выполнить операцию
        /// </summary>
        /// <param name="context">контекст выполнения</param>
        /// <param name="is_background_mode">режим выполнения - если в режим бэк, то значит запустил планировщик</param>
        /// <returns>результат выполнения операции</returns>
        public override bool try_run(RCWorkContext context, RCStrProcessor s_proc, RCFileRecoverer f_recvr, bool is_background_mode)
        {
            // Stays false unless a file or archive is handled, or the no-files branch allows
            // success.
            bool run_res = false;
            s_proc.reset_for_new_op();
            //----------
            PsDb db_conn = context.get_db_con();
            // The enumerator receives es_files_in_archs. In the grouping branch it is also the
            // source that arch_next reads its files from.
            Cb4498OutFileEnumerator src_enum = new Cb4498OutFileEnumerator(context, this.es_files_in_archs);
            //---
            s_proc.fill_input_runtime_values(input_params, get_op_name(),
                flag_in_files_removed, flag_may_block_process, f_recvr, null, src_enum, null);
            //---получим входные файлы
            string[] files_to_proc = null;
            // The resolved list always decides whether any work is done. In the grouping branch
            // the files themselves come from src_enum, not from this list.
            input_params[0].get_rt_values(out files_to_proc);
            //---<сертификаты:>
            RCfData r_fdata = context.get_f_data();
            if (files_to_proc != null && files_to_proc.Length > 0)
            {
                try
                {
                    //----<банк отправитель:>
                    string from_ab = input_params[1].get_filled_text();
                    RCSignaContact b_contact = null;
                    //
                    RCSignaContact from_bk_att = null;
                    //
                    from_bk_att = r_fdata.get_scontact_by_strcode(input_params[2].get_filled_text());
                    if (from_bk_att != null)
                    {
                        from_bk_att.cache_s_conf(r_fdata);
                    }
                    //
                    b_contact = r_fdata.get_scontact_by_strcode(input_params[1].get_filled_text());
                    if (b_contact != null)
                    {
                        b_contact.cache_s_conf(r_fdata);
                    }
                    //
                    Cb4498OutContext op_context = new Cb4498OutContext(TrGlobal.ProgDataAppDir,
                        db_conn, context);
                    //
                    string own_cb_filial_n = input_params[3].get_filled_text();
                    string own_cb_internal_n = input_params[4].get_filled_text();
                    // stage_n is the number of the chosen send mode; 0 is the only value that
                    // copies archives to the result folder.
                    uint stage_n = lkcb_workflow.EDocRFoivWorkFlowType.str_to_uint(input_params[5].get_filled_text());
                    //
                    context.inc_succ_op_count();
                    context.flush_virtual_events();
                    //--
                    if (from_bk_att == null || b_contact == null)
                    {
                        // Caught below: the rule ends with this message as its error, and no input
                        // file has been touched yet.
                        throw new SystemException("Не удаётся идентифицировать отправителя/получателя в имеющихся СКЗИ.");
                    }
                    //заполняет архивы с файлами на отправку
                    if (this.es_files_in_archs)
                    {
                        // Per-file mode: each input file goes to arch_next on its own and yields
                        // two file names, small_arch_f_name_i and out_autput_f_big_sum.
                        string e_file_err_mes = "";
                        string small_arch_f_name_i = "";
                        string out_autput_f_big_sum = "";
                        for (int fi = 0; fi < files_to_proc.Length; fi++)
                        {
                            // The literal 5 and stage_n are passed on unchanged. A false return
                            // means this file failed, and e_file_err_mes says why.
                            if (!op_context.arch_next(files_to_proc[fi],
                                b_contact, from_bk_att, s_proc,
                                own_cb_filial_n, own_cb_internal_n,
                                5, stage_n,
                                out e_file_err_mes, out small_arch_f_name_i, out out_autput_f_big_sum))
                            {
                                // With file backup enabled the error is only logged and the loop
                                // goes on. Without it, the rule is marked failed with this message
                                // and the loop stops; later files stay unprocessed and earlier
                                // ones are already handled.
                                new REventRuleFileError(f_recvr, context, e_file_err_mes, files_to_proc[fi]).log();
                                if (context.get_rule_use_file_backup())
                                {
                                    run_res = true;
                                    continue;
                                }
                                else
                                {
                                    run_res = false;
                                    context.set_last_rule_end_res(RCWorkContext.ELastRuleEndRes.LAST_RULE_RES_WAS_ERROR, e_file_err_mes);
                                    break;
                                }
                            }

                            //--

                            string dest_f_name = Path.GetFileName(out_autput_f_big_sum);
                            string dest_path = out_autput_f_big_sum;
                            string dest_f_name_copy = "";
                            string dest_fi_name_inc = "";
                            // At stage 0 the result mask is resolved with the output archive's
                            // name as the runtime name. The archive is then copied, overwriting,
                            // into the directory of that single path under its own name. Example:
                            // archive tmp\A1.zip and a mask resolving to D:\out\x.zip give
                            // D:\out\A1.zip.
                            if (stage_n == 0)
                            {
                                RCRuntimeStore rt_store = new RCRuntimeStore(dest_f_name,
                                    "", "", DateTime.Now, "");
                                s_proc.fill_res_value(result, RCStrProcessor.EnStrProcType.STR_PROC_TYPE_N_ON_X,
                                    0, rt_store, false);
                                string[] dest_path_list = null;
                                result.get_rt_values(out dest_path_list);
                                // Any count other than one throws, and the catch below turns that
                                // into a rule error.
                                if (dest_path_list.Length != 1)
                                    throw new SystemException("Внутрення ошибка выполнения правила");
                                //
                                dest_path = file_utils.get_directory_name(dest_path_list[0]);
                                //
                                File.Copy(out_autput_f_big_sum, Path.Combine(dest_path, dest_f_name), true);
                            }
                            //
                            if (result_secondary.get_filled_text() != "")
                            {
                                // First backup: the input file itself, named through the
                                // result_secondary mask from the input's own file name.
                                RCRuntimeStore src_rt_store = new RCRuntimeStore(Path.GetFileName(files_to_proc[fi]),
                                    "", "", DateTime.Now, "");
                                s_proc.fill_res_value(result_secondary, RCStrProcessor.EnStrProcType.STR_PROC_TYPE_N_ON_X, 0, src_rt_store, false);
                                string[] dest_path_list = null;
                                result_secondary.get_rt_values(out dest_path_list);
                                if (dest_path_list.Length != 1)
                                    throw new SystemException("Внутренняя ошибка выполнения правила");
                                //
                                dest_f_name_copy = dest_path_list[0];
                                file_utils.safe_copy_file(files_to_proc[fi], dest_f_name_copy);
                            }
                            if (result_secondary.get_filled_text() != "")
                            {
                                // Second backup: small_arch_f_name_i, named the same way from its
                                // own file name.
                                RCRuntimeStore dest_rt_store = new RCRuntimeStore(Path.GetFileName(small_arch_f_name_i),
                                    "", "", DateTime.Now, "");
                                s_proc.fill_res_value(result_secondary, RCStrProcessor.EnStrProcType.STR_PROC_TYPE_N_ON_X, 0, dest_rt_store, false);
                                string[] dest_path_list = null;
                                result_secondary.get_rt_values(out dest_path_list);
                                if (dest_path_list.Length != 1)
                                    throw new SystemException("Внутренняя ошибка выполнения правила");
                                //
                                dest_fi_name_inc = dest_path_list[0];
                                file_utils.safe_copy_file(small_arch_f_name_i, dest_fi_name_inc);
                            }
                            // Third backup, made only when save_tr_archives is set:
                            // out_autput_f_big_sum.
                            if (result_secondary.get_filled_text() != "" && this.save_tr_archives)
                            {
                                RCRuntimeStore dest_rt_store = new RCRuntimeStore(Path.GetFileName(out_autput_f_big_sum),
                                    "", "", DateTime.Now, "");
                                s_proc.fill_res_value(result_secondary, RCStrProcessor.EnStrProcType.STR_PROC_TYPE_N_ON_X, 0, dest_rt_store, false);
                                string[] dest_path_list = null;
                                result_secondary.get_rt_values(out dest_path_list);
                                if (dest_path_list.Length != 1)
                                    throw new SystemException("Внутренняя ошибка выполнения правила");
                                //
                                dest_f_name_copy = dest_path_list[0];
                                file_utils.safe_copy_file(out_autput_f_big_sum, dest_f_name_copy);
                            }
                            //
                            s_proc.add_result_stat(out_autput_f_big_sum);
                            //
                            if (this.flag_in_files_removed)
                            {
                                //удалим входные файлы
                                if (context.get_rule_use_file_backup())
                                {
                                    // With file backup on, the input goes through the recoverer's
                                    // make_safe_delete; otherwise it is deleted directly. The
                                    // deletion event is logged in both cases.
                                    f_recvr.make_safe_delete(files_to_proc[fi]);
                                }
                                else
                                {
                                    File.Delete(files_to_proc[fi]);
                                }
                                new REventFileDel(files_to_proc[fi], context).log();
                            }
                            // Marks the run successful once this file's archive has been handled.
                            run_res = true;
                        }
                    }
                    else
                    {
                        // Grouping mode: the context pulls files from src_enum itself, and each
                        // call describes one archive and lists the files it contains in
                        // es_descr_list.
                        string e_file_err_mes = "";
                        string small_arch_f_name_i = "";
                        string out_ft_input_f_name = "";
                        List<String> es_descr_list = new List<string>();

                        // The loop runs until arch_next returns false. Unlike the per-file branch,
                        // a problem with one archive is reported through a non-empty
                        // e_file_err_mes while the call still returns true.
                        while (op_context.arch_next(src_enum, out es_descr_list, b_contact, from_bk_att, s_proc,
                                    own_cb_filial_n, own_cb_internal_n,
                                    5, stage_n,
                                    out e_file_err_mes, out small_arch_f_name_i, out out_ft_input_f_name))
                        {
                            if (e_file_err_mes != "")
                            {
                                // The error event names every file of that archive.
                                new REventRuleFileError(f_recvr, context, e_file_err_mes, es_descr_list).log();
                                // With file backup enabled the loop goes on to ask for the next
                                // archive; without it the rule is marked failed and the loop ends.
                                if (context.get_rule_use_file_backup())
                                {
                                    run_res = true;
                                    continue;
                                }
                                else
                                {
                                    run_res = false;
                                    context.set_last_rule_end_res(RCWorkContext.ELastRuleEndRes.LAST_RULE_RES_WAS_ERROR, e_file_err_mes);
                                    break;
                                }
                            }

                            //--

                            string dest_f_name = Path.GetFileName(out_ft_input_f_name);
                            // Same stage-0 handling as in the per-file branch, keyed on
                            // out_ft_input_f_name.
                            string dest_path = out_ft_input_f_name;
                            string dest_f_name_copy = "";
                            string dest_fi_name_inc = "";
                            if (stage_n == 0)
                            {
                                RCRuntimeStore rt_store = new RCRuntimeStore(dest_f_name,
                                    "", "", DateTime.Now, "");
                                s_proc.fill_res_value(result, RCStrProcessor.EnStrProcType.STR_PROC_TYPE_N_ON_X,
                                    0, rt_store, false);
                                string[] dest_path_list = null;
                                result.get_rt_values(out dest_path_list);
                                // As above, no resolved path or more than one throws.
                                if (dest_path_list.Length != 1)
                                    throw new SystemException("Внутрення ошибка выполнения правила");
                                //
                                dest_path = file_utils.get_directory_name(dest_path_list[0]);
                                //
                                File.Copy(out_ft_input_f_name, Path.Combine(dest_path, dest_f_name), true);
                            }
                            //
                            foreach (String es_file_name in es_descr_list)
                            {
                                // Each file of the archive gets its own backup through the
                                // result_secondary mask, named from its own file name.
                                if (result_secondary.get_filled_text() != "")
                                {
                                    RCRuntimeStore dest_rt_store = new RCRuntimeStore(Path.GetFileName(es_file_name),
                                        "", "", DateTime.Now, "");
                                    s_proc.fill_res_value(result_secondary, RCStrProcessor.EnStrProcType.STR_PROC_TYPE_N_ON_X, 0, dest_rt_store, false);
                                    string[] dest_path_list = null;
                                    result_secondary.get_rt_values(out dest_path_list);
                                    if (dest_path_list.Length != 1)
                                        throw new SystemException("Внутренняя ошибка выполнения правила");
                                    //
                                    string dest_f_name_copy_es = dest_path_list[0];
                                    file_utils.safe_copy_file(es_file_name, dest_f_name_copy_es);
                                }
                            }
                            // Backup of small_arch_f_name_i, as in the per-file branch.
                            if (result_secondary.get_filled_text() != "")
                            {
                                RCRuntimeStore dest_rt_store = new RCRuntimeStore(Path.GetFileName(small_arch_f_name_i),
                                    "", "", DateTime.Now, "");
                                s_proc.fill_res_value(result_secondary, RCStrProcessor.EnStrProcType.STR_PROC_TYPE_N_ON_X, 0, dest_rt_store, false);
                                string[] dest_path_list = null;
                                result_secondary.get_rt_values(out dest_path_list);
                                if (dest_path_list.Length != 1)
                                    throw new SystemException("Внутренняя ошибка выполнения правила");
                                //
                                dest_fi_name_inc = dest_path_list[0];
                                file_utils.safe_copy_file(small_arch_f_name_i, dest_fi_name_inc);
                            }
                            // The archive named by out_ft_input_f_name is backed up only when
                            // save_tr_archives is set.
                            if (result_secondary.get_filled_text() != "" && this.save_tr_archives)
                            {
                                RCRuntimeStore dest_rt_store = new RCRuntimeStore(Path.GetFileName(out_ft_input_f_name),
                                    "", "", DateTime.Now, "");
                                s_proc.fill_res_value(result_secondary, RCStrProcessor.EnStrProcType.STR_PROC_TYPE_N_ON_X, 0, dest_rt_store, false);
                                string[] dest_path_list = null;
                                result_secondary.get_rt_values(out dest_path_list);
                                if (dest_path_list.Length != 1)
                                    throw new SystemException("Внутренняя ошибка выполнения правила");
                                //
                                dest_f_name_copy = dest_path_list[0];
                                file_utils.safe_copy_file(out_ft_input_f_name, dest_f_name_copy);
                            }
                            //
                            s_proc.add_result_stat(out_ft_input_f_name);
                            //
                            if (this.flag_in_files_removed)
                            {
                                // Every file listed for this archive is removed, through the
                                // recoverer when file backup is on and directly otherwise.
                                foreach (String es_file_name in es_descr_list)
                                {
                                    //удалим входные файлы
                                    if (context.get_rule_use_file_backup())
                                    {
                                        f_recvr.make_safe_delete(es_file_name);
                                    }
                                    else
                                    {
                                        File.Delete(es_file_name);
                                    }
                                }
                            }
                            // Deletion events for the whole list are generated after the flag
                            // check, in every round that reaches this point.
                            REventFileDel.REventFileDel_generate(es_descr_list.ToArray(), context);
                            run_res = true;
                        }
                    }
                }
                catch (SystemException excep)
                {
                    // The exception wrapper is created but neither thrown nor stored. The message
                    // becomes the reason text for the input files and the rule's error result.
                    new RexBaseException(excep);
                    run_res = false;
                    f_recvr.set_input_rule_files_reason_text(excep.Message);
                    context.set_last_rule_end_res(RCWorkContext.ELastRuleEndRes.LAST_RULE_RES_WAS_ERROR, excep.Message);
                }
            }
            else
            {
                // With no input files and flag_may_block_process set (true from the constructor),
                // the run returns false and is marked as having no new operation. Otherwise it
                // succeeds.
                if (flag_may_block_process)
                {
                    run_res = false;
                    context.set_last_rule_end_res(RCWorkContext.ELastRuleEndRes.LAST_RULE_RES_NO_NEW_OP, "");
                }
                else
                {
                    run_res = true;
                }
            }

            // Closes the processor state opened by reset_for_new_op.
            s_proc.end_op();

            return run_res;
        }

    }
}
