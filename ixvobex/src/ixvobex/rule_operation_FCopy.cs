/*
 * Implements the FCOPY rule operation. It copies each input file to a destination built from the
 * result mask and, when the rule removes inputs, deletes the source after a successful copy. When
 * a per-run limit is configured, try_run hands FCopyFileEnumerator to the string processor; that
 * enumerator lists at most that many files, optionally sorted, and skips files that recently
 * failed. In delay mode a failed copy is not an error: the source is stamped in the static
 * errors_and_times map, and the enumerator ignores it for five minutes and clears the whole map
 * when the date changes. Settings travel through the edit form and XML child elements.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Linq;
using System.Security.Policy;

namespace ixvobex
{
    /// <summary>
    /// Lists files for one mask, applying order, exclusions, the per-call limit and the delay cache
    /// shared through RCRuleOperationFCopy's static fields.
    /// </summary>
    internal class FCopyFileEnumerator:RCFileEnumerator
    {
        protected bool b_sort_by_name;
        protected bool b_sort_by_cr_date;
        /// <summary>
        /// Overwritten by the only constructor, so the initializer value is never seen by callers.
        /// </summary>
        protected int file_limit = (int)10000;

        public FCopyFileEnumerator(int _f_limit,bool name_sort, bool cr_dt_sort)
        {
            file_limit = _f_limit;
            b_sort_by_cr_date = cr_dt_sort;
            b_sort_by_name = name_sort;
        }

        /// <summary>
        /// Always returns true; an absent directory or no matching files yield an empty array.
        /// Example: 30 matches with a limit of 10 fill 10 slots, break, and the array is cut to 10
        /// entries.
        /// </summary>
        public override bool enum_files_by_mask(out string[] f_mas, string mask, string[] exclude_files, bool inversion_flag)
        {
            bool ret = true;
            string base_dir = "";
            string file_mask = "";
            List<string> excl_list;

            //обрабатываем кэш отложенных файлов
            if (RCRuleOperationFCopy.errors_and_times_last_dt_update != DateTime.MinValue)
            {
                // The cache is dropped when today's date differs from the date of its last update.
                // A file stamped at 23:58 is therefore retried right after midnight rather than
                // after five minutes.
                DateTime dt = DateTime.Now;
                if (dt.Date != RCRuleOperationFCopy.errors_and_times_last_dt_update.Date)
                {
                    //сутки сменились - сбрасываем кэш
                    RCRuleOperationFCopy.errors_and_times.Clear();
                }
            }

            f_mas = new string[0];
            ret = true;

            // Splits the mask into its directory and file pattern; an empty pattern falls back to
            // *, listing every file in the directory.
            file_utils.split_long_mask_for_short(mask, out base_dir, out file_mask);

            if (file_mask == "")
                file_mask = "*";

            excl_list = new List<string>();
            // Exclusions are compared against full paths.
            if (exclude_files.Length > 0)
            {
                excl_list = exclude_files.ToList();
            }

            if (System.IO.Directory.Exists(base_dir))
            {
                SortedSet<string> res_set = new SortedSet<string>();

                System.IO.FileInfo[] fi_mas = (new System.IO.DirectoryInfo(base_dir)).GetFiles(file_mask);

                // Creation-date order wins when both flags are set; the edit form refuses that
                // combination. With neither flag, the order is whatever GetFiles returns.
                if (b_sort_by_cr_date)
                {
                    fi_mas = fi_mas.OrderBy(p => p.CreationTime).ToArray();
                }
                else if (b_sort_by_name)
                {
                    fi_mas = fi_mas.OrderBy(p => p.Name).ToArray();
                }

                if (fi_mas.Length == 0)
                {
                    return ret;
                }

                f_mas = new string[fi_mas.Length];
                int _i_result = 0;

                for (int _i = 0; _i < fi_mas.Length; _i++)
                {
                    string _full_name = fi_mas[_i].FullName;
                    string _name = fi_mas[_i].Name;

                    //в качестве списка исключений отбрасываем только текущие файлы (назначения)
                    if (!excl_list.Contains(_full_name))
                    {
                        // A name already taken in this call is skipped, so each name appears at
                        // most once in the output.
                        if (!res_set.Contains(_name))
                        {
                            res_set.Add(_name);

                            //обработка таймингов с файлами с ошибками
                            if (RCRuleOperationFCopy.errors_and_times.ContainsKey(_full_name))
                            {
                                // A delayed file is listed again only after five minutes have
                                // passed since its stamp. At that point it is removed from the
                                // cache; if it fails again, try_run stamps it anew.
                                if (RCRuleOperationFCopy.errors_and_times[_full_name].AddMinutes(5) < DateTime.Now)
                                {
                                    //таймер истек, удаляем из безусловного игнора
                                    new REventTraceDisk("FCopy найден отложенный файл, повторная обработка - " + _full_name).log();

                                    RCRuleOperationFCopy.errors_and_times.Remove(_full_name);
                                }
                                else
                                {
                                    //таймер не истек. делаем еще раз continue и ждем пока истечет
                                    new REventTraceDisk("FCopy найден отложенный файл, ждем истечения таймаута - " + _full_name).log();
                                    continue;
                                }
                            }

                            // Excluded and delayed files take no slot, so the limit counts only
                            // the files actually returned.
                            f_mas[_i_result++] = _full_name;

                            if (_i_result >= file_limit)
                            {
                                break;
                            }
                        }
                    }
                }

                // Trims the buffer when fewer slots were used than files were found. When every
                // found file was kept, the full array is returned as it is.
                if ((_i_result > 0) && (_i_result < fi_mas.Length))
                {
                    string[] f_mas_tmp = new string[_i_result];
                    Array.Copy(f_mas, f_mas_tmp, _i_result);
                    f_mas = f_mas_tmp;
                }
                else if (_i_result == 0)
                {
                    f_mas = new string[0];
                }
            }

            return ret;
        }
    }


    /// <summary>
    /// Rule operation that copies files. Its three inputs are the file mask, the per-run limit and
    /// the retry count for busy files.
    /// </summary>
    class RCRuleOperationFCopy : RCRuleOperationBase
    {
        protected bool sort_by_name;
        protected bool sort_by_cr_date;
        /// <summary>
        /// When true, a file whose copy attempt returns false is stamped and set aside instead of
        /// failing the rule.
        /// </summary>
        protected bool use_errors_delay;

        //обработка отложенных ошибок
        public static SortedDictionary<string, DateTime> errors_and_times = new SortedDictionary<string, DateTime>();
        /// <summary>
        /// Static, so the delay cache and its last update time are shared by all FCOPY operations
        /// in the process. The enumerator clears the map on a date change, and try_run refills it.
        /// </summary>
        public static DateTime errors_and_times_last_dt_update = DateTime.MinValue;

        public RCRuleOperationFCopy()
        {
            op_name_idx = 0;
            op_info = "FCOPY\r\n" +
                      " - копирование одного или нескольких файлов\r\n"+
                      "Входные параметры:\r\n"+
                      " параметр 1 - список файлов.\r\n"+
                      "    Тип:Файловый, список.\r\n"+
                      "Результат:\r\n"+
                      "    Тип:Файловый, список.\r\n"+
                      "  путь назначения. задаётся\r\n"+
                      "  через <RES_NAME>,<RES_EXT>";


            // Three descriptors, matching the indexes read in try_run and the layout that
            // post_load_xml upgrades older configurations to.
            input_params = new RCOpArgDescriptor[3];
            input_params[0] = new RCOpArgDescriptor();
            input_params[0].arg_info = "входной список файлов. (маска)";
            input_params[0].arg_name = "Входной список файлов";
            input_params[0].arg_type = RCOpArgType.OP_ARG_TYPE_FILE;
            input_params[0].is_file_type = true;
            input_params[0].is_list = true;

            input_params[1] = new RCOpArgDescriptor();
            input_params[1].arg_info = "лимит количества за одну итерацию";
            input_params[1].arg_name = "Лимит количества за одну итерацию";
            input_params[1].arg_type = RCOpArgType.OP_ARG_TYPE_STRING;
            input_params[1].is_file_type = true;
            input_params[1].is_list = true;

            input_params[2] = new RCOpArgDescriptor();
            input_params[2].arg_info = "кол-во попыток повтора (через 1 сек.), если файл занят";
            input_params[2].arg_name = "кол-во попыток повтора (через 1 сек.), если файл занят";
            input_params[2].arg_type = RCOpArgType.OP_ARG_TYPE_NUMBER;
            input_params[2].is_file_type = true;
            input_params[2].is_list = true;

            result = new RCOpArgDescriptor();
            result.arg_info = "маска файла пути назначения ";
            result.arg_name = "маска файла пути назначения";
            result.arg_type = RCOpArgType.OP_ARG_TYPE_FILE;
            result.is_list = true;

            // In try_run, flag_in_files_removed decides whether sources are deleted after copying,
            // and flag_may_block_process decides the result when no input is found.
            flag_in_files_removed = true;
            flag_may_block_process = true;
        }


        /// <summary>
        /// Returns a fixed false, independent of the flag_may_block_process field.
        /// </summary>
        public override bool is_RO_flag_may_block_process()
        {
            return false;
        }

        /// <summary>
        /// Returns a fixed false, independent of the flag_in_files_removed field.
        /// </summary>
        public override bool is_RO_flag_in_files_removed()
        {
            return false;
        }

        /// <summary>
        /// The three options are copied by hand after the base parameters, so any option added to
        /// this class must also be copied here.
        /// </summary>
        public override RCRuleOperationBase create_copy()
        {
            RCRuleOperationFCopy new_Op = new RCRuleOperationFCopy();
            new_Op.copy_base_class_params_from(this);

            new_Op.sort_by_name = sort_by_name;
            new_Op.sort_by_cr_date = sort_by_cr_date;
            new_Op.use_errors_delay = use_errors_delay;

            return new_Op;
        }

        /// <summary>
        /// Checkbox indexes 3, 4 and 5 must match the ones read back in save_from_controls_childs.
        /// </summary>
        public override void init_controls(CFormRuleOpEdit op_form)
        {
            List<string> lims = new List<string>();
            lims.Add("5000");
            lims.Add("10000");
            lims.Add("15000");

            List<string> repeats = new List<string>();
            repeats.Add("5");
            repeats.Add("10");
            repeats.Add("20");

            op_form.Text = get_sdt_form_capture(op_form.op_n_pos);
            op_form.init_base_geometry(0);
            op_form.fill_extra_params_panel();

            op_form.fill_input_agr_ctrl(input_params[0], 1, false, false, false, null, null);
            op_form.fill_input_agr_ctrl(input_params[1], 2, true, false, false, lims, null);
            op_form.fill_input_agr_ctrl(input_params[2], 3, true, false, false, repeats, null);
            op_form.fill_input_cb(3, "Сортировка по имени", sort_by_name, true);
            op_form.fill_input_cb(4, "Сортировка по дате создания", sort_by_cr_date, false);
            op_form.fill_input_cb(5, "В случае ошибки копирования файла - повторная обработка через 5 мин.", use_errors_delay, true);

            op_form.fill_result_panel(result);
        }

        /// <summary>
        /// Upgrades configurations stored with one or two inputs to three, so try_run can read
        /// input_params[1] and [2] without going out of range. The added descriptors equal those
        /// built by the constructor.
        /// </summary>
        public override void post_load_xml()
        {
            //нужно для обратной совместимости
            if(input_params.Length==(int)1)
            {
                RCOpArgDescriptor[] ip2 = new RCOpArgDescriptor[3];
                ip2[0] = input_params[0];

                ip2[1] = new RCOpArgDescriptor();
                ip2[1].arg_info = "лимит количества за одну итерацию";
                ip2[1].arg_name = "Лимит количества за одну итерацию";
                ip2[1].arg_type = RCOpArgType.OP_ARG_TYPE_STRING;
                ip2[1].is_file_type = true;
                ip2[1].is_list = true;

                ip2[2] = new RCOpArgDescriptor();
                ip2[2].arg_info = "кол-во попыток повтора (через 1 сек.), если файл занят";
                ip2[2].arg_name = "кол-во попыток повтора (через 1 сек.), если файл занят";
                ip2[2].arg_type = RCOpArgType.OP_ARG_TYPE_NUMBER;
                ip2[2].is_file_type = true;
                ip2[2].is_list = true;

                input_params = ip2;
            }
            else if (input_params.Length == (int)2)
            {
                RCOpArgDescriptor[] ip2 = new RCOpArgDescriptor[3];
                ip2[0] = input_params[0];
                ip2[1] = input_params[1];

                ip2[2] = new RCOpArgDescriptor();
                ip2[2].arg_info = "кол-во попыток повтора (через 1 сек.), если файл занят";
                ip2[2].arg_name = "кол-во попыток повтора (через 1 сек.), если файл занят";
                ip2[2].arg_type = RCOpArgType.OP_ARG_TYPE_NUMBER;
                ip2[2].is_file_type = true;
                ip2[2].is_list = true;

                input_params = ip2;
            }
        }

        /// <summary>
        /// Empty values keep the default false. Any other text goes through bool.Parse, which
        /// throws on anything but True or False in any letter case.
        /// </summary>
        public override void load_xml_process_child_elem(string elem_name, string elem_val)
        {
            if (elem_name == "sort_by_name" && elem_val.Trim() != "")
            {
                sort_by_name = bool.Parse(elem_val.Trim());
            }
            if (elem_name == "sort_by_cr_date" && elem_val.Trim() != "")
            {
                sort_by_cr_date = bool.Parse(elem_val.Trim());
            }
            if (elem_name == "use_errors_delay" && elem_val.Trim() != "")
            {
                use_errors_delay = bool.Parse(elem_val.Trim());
            }
        }

        /// <summary>
        /// bool.ToString writes True or False, which load_xml_process_child_elem reads back with
        /// bool.Parse.
        /// </summary>
        public override string get_xml_child_elems()
        {
            return "<sort_by_cr_date>" + sort_by_cr_date.ToString() + "</sort_by_cr_date>\r\n" +
                   "<sort_by_name>" + sort_by_name.ToString() + "</sort_by_name>\r\n" +
                   "<use_errors_delay>" + use_errors_delay.ToString() + "</use_errors_delay>";
        }

        /// <summary>
        /// Shows a message and returns false on the first broken rule: both sort flags set; a limit
        /// that is not an integer; sorting or delay mode without a limit; a positive retry count
        /// together with delay mode. These rules follow from try_run, which builds the sorting and
        /// delay-skipping enumerator only when a limit is given, and which copies with a single
        /// attempt in delay mode.
        /// </summary>
        public override bool save_from_controls_childs(CFormRuleOpEdit op_form,
                                                        byte func1,
                                                       byte func2,
                                                       byte func3,
                                                      PsDb db_conn,
                                                     RCRule p_rule)
        {
            op_form.get_input_cb(3, ref sort_by_name);
            op_form.get_input_cb(4, ref sort_by_cr_date);
            op_form.get_input_cb(5, ref use_errors_delay);

            if (sort_by_name && sort_by_cr_date)
            {
                base_utils.ShowErrorMessage("Нельзя одновременно использовать 2 типа сортировки!", "");
                return false;
            }

            int i = 0;
            if (input_params[1].get_filled_text() != "")
            {
                if (!int.TryParse(input_params[1].get_filled_text(), out i))
                {
                    base_utils.ShowErrorMessage("Введите корректное значение!", "");
                    return false;
                }
            }
            else if (sort_by_cr_date || sort_by_name)
            {
                base_utils.ShowErrorMessage("Флаги сортировки можно включить только при указании лимита!", "");
                return false;
            }

            if (input_params[1].get_filled_text() != "")
            {
            }
            else if (use_errors_delay)
            {
                base_utils.ShowErrorMessage("Режим повторной обработки файлов в случае ошибок можно включить только при указании лимита!", "");
                return false;
            }

            // Text that is not an integer counts as zero retries, the same way try_run reads it.
            string repeat_val = input_params[2].get_filled_text().Trim();
            int repeat_val_int = 0;
            if (!int.TryParse(repeat_val, out repeat_val_int))
            {
                repeat_val_int = 0;
            }

            if (repeat_val_int > 0 && use_errors_delay)
            {
                base_utils.ShowErrorMessage("Режим повторной обработки файлов - нельзя задавать количество попыток при ошибке обработке!", "");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Returns true when all inputs were copied, or their errors were absorbed by backup mode.
        /// Returns false on a stopping error, or when no input was found and flag_may_block_process
        /// is set. s_proc.end_op runs before the method returns.
        /// </summary>
        public override bool try_run(RCWorkContext context, RCStrProcessor s_proc, RCFileRecoverer f_recvr, bool is_background_mode)
        {
            bool ret = false;
            s_proc.reset_for_new_op();


            FCopyFileEnumerator f_enum = null;
            // The limit text was checked as an integer when the form was saved, so int.Parse is
            // used directly. With no limit, f_enum stays null and null is what the string
            // processor receives.
            string limit = input_params[1].get_filled_text().Trim();

            if (limit != "")
            {
                f_enum = new FCopyFileEnumerator(int.Parse(limit), sort_by_name, sort_by_cr_date);
            }

            string repeat = input_params[2].get_filled_text().Trim();

            int repeat_i = 0;
            if (!int.TryParse(repeat,out repeat_i))
            {
                repeat_i = 0;
            }

            // Expands the input mask into runtime values, through f_enum when a limit is set.
            s_proc.fill_input_runtime_values(input_params, get_op_name(), flag_in_files_removed, flag_may_block_process, f_recvr, null, f_enum, null);


            string[] in_files = null;
            input_params[0].get_rt_values(out in_files);

            List<string> passed_src = new List<string>();
            List<string> passed_dest = new List<string>();
            List<string> failed_src = new List<string>();
            bool copy_failed = false;

            if ((in_files != null) && (in_files.Length > 0))
            {
                try
                {
                    context.inc_succ_op_count();
                    context.flush_virtual_events();

                    List<KeyValuePair<int, DateTime>> doc_otch_date_list = new List<KeyValuePair<int, DateTime>>();
                    // Report dates are gathered only when the result pattern needs one; each entry
                    // pairs an input index with the date found for that file.
                    bool b_calc_date = result.is_have_otch_date();
                    if(b_calc_date)
                    {
                        for (int _i = 0; _i < in_files.Length; _i++)
                        {
                            DateTime dt = DateTime.MinValue;
                            RCFileAnalyzer.check_file_otch_date(in_files[_i], out dt);

                            doc_otch_date_list.Add(new KeyValuePair<int, DateTime>(_i, dt));
                        }
                    }
                    string[] out_files = null;

                    RCRuntimeStore rt_store = null;
                    if (b_calc_date)
                    {
                        rt_store = new RCRuntimeStore();
                        rt_store.set_doc_otch_date_list(doc_otch_date_list);
                    }

                    // N-on-N mode gives one output path per input path. A length mismatch throws
                    // SystemException, which the outer catch turns into a rule error.
                    s_proc.fill_res_value(result, RCStrProcessor.EnStrProcType.STR_PROC_TYPE_N_ON_N, 0, rt_store, false);
                    result.get_rt_values(out out_files);

                    if (in_files.Length != out_files.Length)
                    {
                        throw new SystemException("Внутрення ошибка выполнения правила");
                    }

                    for (int _f_i = 0; _f_i < out_files.Length; _f_i++)
                    {
                        ret = false;

                        try
                        {
                            new REventTraceDisk("FCopy in_file=" + in_files[_f_i]+", error_delay="+use_errors_delay.ToString());

                            // Copying a file onto itself only produces a warning: no copy and no
                            // source deletion, yet the result statistic is still added.
                            if (in_files[_f_i] != out_files[_f_i])
                            {
                                // Delay mode makes a single safe_copy_file attempt. A false return
                                // puts the source in failed_src and skips deletion and statistics;
                                // an exception from the copy goes to the catch below instead.
                                if (use_errors_delay&&!file_utils.safe_copy_file(in_files[_f_i], out_files[_f_i],1))
                                {
                                    failed_src.Add(in_files[_f_i]);
                                    continue;
                                }else if(!use_errors_delay)
                                {
                                    // With a retry count, safe_copy_file gets that many attempts.
                                    // If it returns false, File.Copy with overwrite makes one last
                                    // attempt, and any exception from it reaches the catch.
                                    if (repeat_i > 0)
                                    {
                                        if (!file_utils.safe_copy_file(in_files[_f_i], out_files[_f_i], repeat_i))
                                            System.IO.File.Copy(in_files[_f_i], out_files[_f_i], true);
                                    }
                                    else
                                    {
                                        System.IO.File.Copy(in_files[_f_i], out_files[_f_i], true);
                                    }
                                }

                                passed_src.Add(in_files[_f_i]);
                                passed_dest.Add(out_files[_f_i]);

                                // Successful copies are logged in batches of 100: for example, 250
                                // copies give two events inside the loop and one event of 50 after
                                // it.
                                if(passed_src.Count>=100)
                                {
                                    new REventExCopy(passed_src, passed_dest, context, this, flag_in_files_removed).log();

                                    passed_src = new List<string>();
                                    passed_dest = new List<string>();
                                }
                                
                            }
                            else
                            {
                                new REvent(ELogLevel.UA_LOG_WARN, ELogType.UA_LOGT_SYSTEM, "Копирование файла самого в себя!", in_files[_f_i]).log();
                            }
                        }
                        catch (Exception ex0)
                        {
                            string err_msg = ex0.Message;

                            //обработка ситуации, если копирование прервалось на середине
                            try
                            {
                                // Removes a partly written destination; failures of this cleanup
                                // are ignored.
                                System.IO.File.Delete(out_files[_f_i]);
                            }
                            catch (Exception) { }

                            new REventRuleFileError(f_recvr, context, err_msg, in_files[_f_i]).log();

                            // With file backup, the error is logged and the loop moves on without
                            // deleting the source. Otherwise the rule records the error and stops
                            // at this file.
                            if (context.get_rule_use_file_backup())
                            {
                                ret = true;
                                continue;
                            }
                            else
                            {
                                context.set_last_rule_end_res(RCWorkContext.ELastRuleEndRes.LAST_RULE_RES_WAS_ERROR, err_msg);
                                copy_failed = true;
                                break;
                            }
                        }

                        // The source is removed only after a successful copy; a self-copy keeps
                        // it. Failed files reach this point only in delay mode, and there they
                        // skip it because of the continue.
                        if (flag_in_files_removed && in_files[_f_i] != out_files[_f_i])
                        {
                            // In backup mode the source goes through the recoverer's
                            // make_safe_delete instead of a direct delete.
                            if (context.get_rule_use_file_backup())
                            {
                                f_recvr.make_safe_delete(in_files[_f_i]);
                            }
                            else
                            {
                                System.IO.File.Delete(in_files[_f_i]);
                            }
                        }

                        s_proc.add_result_stat(out_files[_f_i]);
                    }


                    if (passed_src.Count > 0)
                    {
                        new REventExCopy(passed_src, passed_dest, context, this, flag_in_files_removed).log();

                        passed_src = new List<string>();
                        passed_dest = new List<string>();
                    }

                    // Stamping happens after the loop. Each failed source is excluded from the
                    // recoverer's inputs, and the enumerator skips it for the next five minutes.
                    for(int _p=0;_p< failed_src.Count;_p++)
                    {
                        string _fn = failed_src[_p];

                        errors_and_times[_fn] = DateTime.Now;
                        f_recvr.exclude_from_inputs(_fn);
                        errors_and_times_last_dt_update = DateTime.Now;
                    }

                    // Backup-mode errors leave copy_failed false, so they still yield true.
                    ret = !copy_failed;
                }
                catch (System.SystemException ex)
                {
                    // Creates RexBaseException from the error; the rule result and the recoverer's
                    // reason text receive the same message.
                    new RexBaseException(ex);

                    ret = false;

                    f_recvr.set_input_rule_files_reason_text(ex.Message);
                    context.set_last_rule_end_res(RCWorkContext.ELastRuleEndRes.LAST_RULE_RES_WAS_ERROR, ex.Message);

                }
            }
            else if (flag_may_block_process)
            {
                // No input files while flag_may_block_process is set: the run reports no new
                // operation and returns false.
                ret = false;
                context.set_last_rule_end_res(RCWorkContext.ELastRuleEndRes.LAST_RULE_RES_NO_NEW_OP, "");
            }
            else
            {
                ret = true;
            }

            s_proc.end_op();

            return ret;
        }
    }
}
