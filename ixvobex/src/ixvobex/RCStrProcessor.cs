/*
 * Turns a rule's masks into concrete file lists and result names, and keeps what each step of the
 * current rule iteration produced. The caller starts an iteration with new_iteration. For each
 * step it calls reset_for_new_op, which closes the previous step. fill_input_runtime_values then
 * puts the step's input files into the first input parameter, and fill_res_value builds result
 * values from those inputs through make_res_value. add_result_stat records the files that were
 * actually produced. end_op moves the step's results into op_results, where later steps reach them
 * through <RES:n>, and deletes terminal and trigger files once all inputs are gone. Static helpers
 * expand date, GUID and counter macros; the counters are backed by database sequences and the
 * s_rules_indexes table.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using Npgsql;

namespace ixvobex
{
    /// <summary>
    /// Обработчик строк правила: вычисляет входные файлы операций по маскам и результаты операций
    /// по маскам результата, хранит результаты шагов в пределах итерации правила.
    /// Синтаксис входной маски:
    ///   C:\in\*.xml                   - файлы по маске (!*.xml - все файлы, НЕ подходящие под маску);
    ///   C:\in\* &lt;&lt; 10 sec       - файл берется, если не изменился за 10 сек.;
    ///   C:\in\* &lt;&lt; C:\in\*.end - файлы берутся только при наличии терминального файла;
    ///   C:\in\* &lt;= start.txt      - триггерный файл с параметрами вида имя=значение;
    ///   &lt;RES&gt;, &lt;RES:n&gt;   - результаты предыдущего шага (n шагов назад);
    ///   &lt;P5_IN:имя&gt;            - новые входящие сообщения ЕПВВ транспортного правила "имя".
    /// Макросы маски результата: &lt;RES_NAME&gt;, &lt;RES_EXT&gt;, &lt;SUB_DIR&gt;, &lt;GUID&gt;,
    /// &lt;GUID_ST&gt;, &lt;n.I&gt;, &lt;n.I2&gt;, &lt;n.IRD&gt;, &lt;n.IRD2&gt;, &lt;n.IRD3&gt;
    /// (n - ширина поля, n# - 36-ричная запись), &lt;yyyy MM dd HH mm ss&gt; - время обработки,
    /// &lt;OTCH_DATE&gt; и &lt;OTCH_DATE:yyyyMMdd&gt; - отчетная дата, макросы RCRuntimeStore.
    /// </summary>
    public class RCStrProcessor
    {
        /// <summary>
        /// Chooses how fill_res_value maps the current step's input files to result values: one per
        /// input file, one per call, or one per file inside each registered archive.
        /// </summary>
        public enum EnStrProcType
        {
            STR_PROC_TYPE_N_ON_N = 1,   // на каждый входной файл - свой результат
            STR_PROC_TYPE_N_ON_X = 2,   // один результат на вызов
            STR_PROC_TYPE_FUNARJ = 3    // результат на каждый файл из архивов (addArchVal)
        }

        public const string MACR_PREV_RES = "<RES";
        public const string MACR_P5_IN = "<P5_IN:";
        /// <summary>
        /// Has no closing '&gt;' on purpose, so that a prefix test matches both &lt;OTCH_DATE&gt;
        /// and &lt;OTCH_DATE:format&gt;; apply_date_time_vars_in_mask works from its length minus
        /// the leading '&lt;'.
        /// </summary>
        public const string MACR_OTCH_DATE = "<OTCH_DATE";

        /// <summary>
        /// Source of the database connection, the current rule id and the rule's file-backup flag
        /// used by the methods below.
        /// </summary>
        protected RCWorkContext context;

        /// <summary>
        /// Во время выполнения правила остались необработанные входные файлы (не прошедшие задержку,
        /// заблокированные и т.п.) - окно расписания в этом случае не закрывается.
        /// </summary>
        public bool was_not_all_files_processed = false;

        /// <summary>
        /// Set by add_temporary_files. The next fill_input_runtime_values call uses it once, in
        /// place of the step's mask, and then sets it back to null.
        /// </summary>
        protected List<string> temporary_files = null;          // файлы повторной обработки (временное правило)
        /// <summary>
        /// One list per closed step, in step order, indexed as Count - n for &lt;RES:n&gt;. After
        /// three steps, &lt;RES&gt; reads index 2 and &lt;RES:3&gt; reads index 0, while
        /// &lt;RES:4&gt; gives index -1 and yields no files.
        /// </summary>
        protected List<List<string>> op_results = new List<List<string>>();   // результаты завершенных шагов итерации
        /// <summary>
        /// Results of the whole iteration. They are passed as exclusions to every file enumeration,
        /// so a later step whose mask covers the output folder does not take freshly produced files
        /// as new input.
        /// </summary>
        protected List<string> iter_dest_files = new List<string>();          // файлы назначения итерации (исключения)
        /// <summary>
        /// Fixed when the iteration starts, so every date macro expanded during one iteration gets
        /// the same timestamp, even across steps.
        /// </summary>
        protected DateTime iter_dt = DateTime.Now;

        /// <summary>
        /// Guards end_op so that a step's results are added to op_results at most once.
        /// </summary>
        protected bool op_opened = false;
        protected List<string> cur_op_results = new List<string>();
        protected RCOpArgDescriptor cur_in_param = null;
        protected List<string> cur_pred_files = new List<string>();
        protected bool cur_in_files_removed = false;
        protected RCFileRecoverer cur_f_recvr = null;
        /// <summary>
        /// Stays null until a trigger file is read; get_file_rt_error_status treats null as
        /// "trigger file not found".
        /// </summary>
        protected Dictionary<string, string> file_vars = null;
        protected string file_rt_error = "";
        protected List<RCTempVarStore.RCInValToOut> arch_vals = new List<RCTempVarStore.RCInValToOut>();
        /// <summary>
        /// Counts N_ON_X calls within the step; it becomes &lt;I&gt; when the caller passes no
        /// explicit n_x.
        /// </summary>
        protected int op_call_counter = 0;
        /// <summary>
        /// Counts every make_res_value call in the step; it becomes &lt;I2&gt; when no per-archive
        /// entry number is given.
        /// </summary>
        protected int op_res_counter = 0;
        /// <summary>
        /// Splits an input path into the name, extension and folder used by the &lt;RES_NAME&gt;,
        /// &lt;RES_EXT&gt; and &lt;SUB_DIR&gt; macros.
        /// </summary>
        protected RCTempVarStore tmp_vars;

        public RCStrProcessor(RCWorkContext _context)
        {
            context = _context;
            tmp_vars = new RCTempVarStore(_context);
        }

        //------------------------------------------------------------------ итерации и шаги

        public void add_temporary_files(List<string> files)
        {
            // Copies the list, so the caller's later changes to its own list do not affect which
            // files are reprocessed.
            temporary_files = new List<string>(files);
        }

        /// <summary>
        /// An open step is not closed here: op_opened is simply reset, so that step's results never
        /// reach op_results and end_op's file cleanup is skipped.
        /// </summary>
        public void new_iteration()
        {
            op_results.Clear();
            iter_dest_files.Clear();
            iter_dt = DateTime.Now;
            op_opened = false;
        }

        /// <summary>
        /// Closes the previous step first, so its results are stored before the per-step fields
        /// below are replaced.
        /// </summary>
        public void reset_for_new_op()
        {
            if (op_opened)
            {
                end_op();
            }
            op_opened = true;
            cur_op_results = new List<string>();
            cur_in_param = null;
            cur_pred_files = new List<string>();
            cur_in_files_removed = false;
            cur_f_recvr = null;
            file_vars = null;
            file_rt_error = "";
            // Archive registrations belong to one step; clearing them keeps FUNARJ results from
            // repeating the previous step's archives.
            arch_vals.Clear();
            op_call_counter = 0;
            op_res_counter = 0;
        }

        /// <summary>
        /// Does nothing when no step is open, so calling it twice, or after new_iteration, is
        /// harmless.
        /// </summary>
        public void end_op()
        {
            if (!op_opened)
            {
                return;
            }
            op_opened = false;
            // The list is added even when empty, so step numbering for <RES:n> stays aligned with
            // the real order of steps.
            op_results.Add(cur_op_results);

            // терминальные и триггерные файлы удаляются, когда все входные файлы шага обработаны
            if (cur_in_files_removed && cur_pred_files.Count > 0 && cur_in_param != null && cur_in_param.get_rt_values_count() > 0)
            {
                string[] in_files = null;
                cur_in_param.get_rt_values(out in_files);
                // If any input file still exists, processing was not complete. The method returns
                // here and the terminal files stay, so the next run can pick up the remaining
                // inputs with its condition still met.
                for (int i = 0; i < in_files.Length; i++)
                {
                    if (File.Exists(in_files[i]))
                    {
                        return;
                    }
                }
                for (int i = 0; i < cur_pred_files.Count; i++)
                {
                    if (!File.Exists(cur_pred_files[i]))
                    {
                        continue;
                    }
                    // With backup enabled, deletion goes through the recoverer, so the terminal
                    // file can be restored together with the inputs it registered.
                    if (context.get_rule_use_file_backup() && cur_f_recvr != null)
                    {
                        cur_f_recvr.make_safe_delete(cur_pred_files[i]);
                    }
                    else
                    {
                        File.Delete(cur_pred_files[i]);
                    }
                    new REventFileDel(cur_pred_files[i], context).log();
                }
            }
        }

        /// <summary>
        /// Records each path once in both lists, so repeated reports of the same file do not
        /// duplicate &lt;RES&gt; inputs or exclusions.
        /// </summary>
        public void add_result_stat(string full_f_path)
        {
            if (!cur_op_results.Contains(full_f_path))
            {
                cur_op_results.Add(full_f_path);
            }
            if (!iter_dest_files.Contains(full_f_path))
            {
                iter_dest_files.Add(full_f_path);
            }
        }

        //------------------------------------------------------------------ входные значения

        public void fill_input_runtime_values(RCOpArgDescriptor[] in_params, string op_name, bool in_files_removed,
            bool may_block_process, RCFileRecoverer f_recvr, RFileInputChecker f_checker = null,
            RCFileEnumerator f_enum = null, List<long> p5_in_ids = null)
        {
            // Only the first parameter is treated as input, and only when it is a file argument;
            // any other step keeps its runtime values unchanged.
            if (in_params == null || in_params.Length == 0 || in_params[0].arg_type != RCOpArgType.OP_ARG_TYPE_FILE)
            {
                return;
            }

            RCOpArgDescriptor in_param = in_params[0];
            // Cleared before the mask is checked, so a step with an empty mask ends up with no
            // input files rather than stale ones.
            in_param.clear_rt_values();
            cur_in_param = in_param;
            cur_in_files_removed = in_files_removed;
            cur_f_recvr = f_recvr;
            if (f_enum != null)
            {
                f_enum.reset();
            }

            string mask = in_param.get_filled_text().Trim();
            if (mask == "")
            {
                return;
            }

            List<string> files = new List<string>();
            bool from_disk = true;
            // The input source is chosen in this order: reprocessed temporary files first, then a
            // <RES> reference, then <P5_IN:name>, and otherwise files on disk.
            int prev_n = check_input_prev_numb(mask);

            if (temporary_files != null)
            {
                // повторная обработка - входом первого шага являются восстановленные файлы
                files.AddRange(temporary_files);
                temporary_files = null;
            }
            else if (prev_n > 0)
            {
                // результаты шага, отстоящего на prev_n шагов назад
                from_disk = false;
                // For example, with two closed steps and <RES:1>, idx is 1. A reference further
                // back than the steps that exist leaves the list empty.
                int idx = op_results.Count - prev_n;
                if (idx >= 0)
                {
                    for (int i = 0; i < op_results[idx].Count; i++)
                    {
                        // Earlier results may since have been moved or deleted by later steps, so
                        // only files still present are taken.
                        if (File.Exists(op_results[idx][i]))
                        {
                            files.Add(op_results[idx][i]);
                        }
                    }
                }
            }
            else if (mask.StartsWith(MACR_P5_IN) && mask.EndsWith(">"))
            {
                // No files are produced in this branch; the matching message ids are appended to
                // the caller's p5_in_ids list instead.
                from_disk = false;
                if (p5_in_ids != null)
                {
                    // Strips the prefix and the trailing '>': "<P5_IN:abc>" gives the transport
                    // rule name "abc".
                    get_p5_in_msg_ids(mask.Substring(MACR_P5_IN.Length, mask.Length - MACR_P5_IN.Length - 1), p5_in_ids);
                }
            }
            else
            {
                int delay_msecs = 0;
                bool rt_flag = false;
                // Cuts the condition off the mask before date macros are applied, so the delay or
                // terminal part is never treated as part of the file mask.
                string pred_mask = get_pred_mask(ref mask, out delay_msecs, out rt_flag);
                mask = apply_date_time_vars_in_mask(mask, null, -1, iter_dt);

                bool pred_ok = true;
                if (pred_mask != "")
                {
                    string[] pred_found = file_utils.search_files_mask_light(apply_date_time_vars_in_mask(pred_mask, null, -1, iter_dt));
                    cur_pred_files.AddRange(pred_found);
                    // With a terminal or trigger condition and no matching file, the step gets no
                    // input at all.
                    pred_ok = (pred_found.Length > 0);
                    if (rt_flag && pred_ok)
                    {
                        // Only the first matching trigger file supplies parameters.
                        read_file_vars(pred_found[0]);
                    }
                }

                if (pred_ok)
                {
                    files = enum_input_files(mask, delay_msecs, f_enum);
                    for (int i = 0; i < cur_pred_files.Count; i++)
                    {
                        // Terminal files often match the input mask too (for example C:\in\* <<
                        // C:\in\*.end), so they are removed from the inputs.
                        files.Remove(cur_pred_files[i]);
                    }
                }
            }

            // проверка состава входных файлов (с присоединенными файлами)
            if (f_checker != null)
            {
                // Keeps only files the checker accepts, each followed by its attached files.
                // Rejected files are dropped, and a file attached to several inputs appears once.
                List<string> checked_files = new List<string>();
                for (int i = 0; i < files.Count; i++)
                {
                    List<string> attached = new List<string>();
                    if (f_checker.check_input_file(files[i], attached))
                    {
                        if (!checked_files.Contains(files[i]))
                        {
                            checked_files.Add(files[i]);
                        }
                        for (int j = 0; j < attached.Count; j++)
                        {
                            if (!checked_files.Contains(attached[j]))
                            {
                                checked_files.Add(attached[j]);
                            }
                        }
                    }
                }
                files = checked_files;
            }

            for (int i = 0; i < files.Count; i++)
            {
                in_param.rt_value_add_as_input(files[i]);
            }

            // Files from a <RES> reference or <P5_IN> are not registered for recovery, because
            // from_disk is false for them; restored temporary files are registered.
            if (from_disk && in_files_removed && f_recvr != null && files.Count > 0)
            {
                f_recvr.on_new_step();
                f_recvr.add_rule_input_files(files.ToArray(), cur_pred_files.ToArray());
            }

            if (files.Count > 0)
            {
                new REventTraceDisk(op_name + ": входных файлов - " + files.Count.ToString());
            }
        }

        /// <summary>
        /// Перебор файлов по маске. При задержке делается два прохода: файл берется, если он есть в
        /// обоих проходах и его размер не изменился.
        /// </summary>
        protected List<string> enum_input_files(string mask, int delay_msecs, RCFileEnumerator f_enum)
        {
            // A '!' right after the last backslash inverts the mask: C:\in\!*.xml means every file
            // in C:\in that does not match *.xml.
            bool inv_flag = false;
            int sl_pos = mask.LastIndexOf('\\');
            if (sl_pos >= 0 && sl_pos + 1 < mask.Length && mask[sl_pos + 1] == '!')
            {
                inv_flag = true;
                mask = mask.Remove(sl_pos + 1, 1);
            }
            string[] exclude_files = iter_dest_files.ToArray();

            Dictionary<string, long> first_pass = null;
            if (delay_msecs > 0)
            {
                // With a delay, the first pass records each file's size so that the second pass
                // can detect files that are still being written.
                string[] mas1 = enum_pass(true, mask, exclude_files, inv_flag, f_enum);
                first_pass = new Dictionary<string, long>();
                for (int i = 0; i < mas1.Length; i++)
                {
                    first_pass[mas1[i]] = file_utils.get_file_size(mas1[i], false);
                }
                // Nothing found means nothing to wait for, so the sleep is skipped.
                if (first_pass.Count == 0)
                {
                    return new List<string>();
                }
                // Blocks the calling thread for the whole delay, for example 10000 ms for "<< 10
                // sec".
                System.Threading.Thread.Sleep(delay_msecs);
            }

            string[] mas2 = enum_pass(false, mask, exclude_files, inv_flag, f_enum);
            List<string> res = new List<string>();
            for (int i = 0; i < mas2.Length; i++)
            {
                if (first_pass != null)
                {
                    // A file that appeared after the first pass, or whose size changed during the
                    // delay, is skipped for this run. It is flagged so the schedule window stays
                    // open and the file is taken later.
                    if (!first_pass.ContainsKey(mas2[i]) || first_pass[mas2[i]] != file_utils.get_file_size(mas2[i], false))
                    {
                        was_not_all_files_processed = true;
                        continue;
                    }
                }
                if (!res.Contains(mas2[i]))
                {
                    res.Add(mas2[i]);
                }
            }
            // Fewer accepted files than in the first pass means some files vanished or changed,
            // which is also reported as unprocessed.
            if (first_pass != null && first_pass.Count > res.Count)
            {
                was_not_all_files_processed = true;
            }
            return res;
        }

        /// <summary>
        /// Runs one enumeration either through the supplied enumerator or through file_utils; a
        /// null result is always turned into an empty array.
        /// </summary>
        protected string[] enum_pass(bool is_first, string mask, string[] exclude_files, bool inv_flag, RCFileEnumerator f_enum)
        {
            string[] mas = null;
            if (f_enum != null)
            {
                f_enum.is_first_iteration = is_first;
                if (!f_enum.enum_files_by_mask(out mas, mask, exclude_files, inv_flag))
                {
                    was_not_all_files_processed = true;
                }
            }
            else
            {
                // On the second pass a repeat search with the second flag false is compared with
                // the filtered one; if it finds more files, some were left out and the flag is
                // raised.
                file_utils.search_files_by_full_mask_v2(is_first ? 0 : 1, !is_first, out mas, mask, -1, exclude_files, inv_flag);
                if (!is_first)
                {
                    string[] all_files = null;
                    file_utils.search_files_by_full_mask_v2(1, false, out all_files, mask, -1, exclude_files, inv_flag);
                    if (all_files.Length > mas.Length)
                    {
                        was_not_all_files_processed = true;   // часть файлов заблокирована
                    }
                }
            }
            if (mas == null)
            {
                mas = new string[0];
            }
            return mas;
        }

        protected void get_p5_in_msg_ids(string tr_rule_name, List<long> ids)
        {
            // Returns no ids unless the last transport-module check returned 1.
            if (RCP5UpdaterTr.is_rc_tran_module_exists_last_res != 1)
            {
                return;
            }
            PsDb db_conn = context.get_db_con();
            NpgsqlDataReader q = null;
            // Selects only new messages that have been received at least once, for input-type
            // transport rules with the given name, in id order; the name is passed as a parameter.
            db_conn.do_exec_query_par("SELECT tr_msg_in.\"id\" FROM tr_msg_in, tr_rules WHERE tr_msg_in.tr_rule_id = tr_rules.\"id\"" +
                " AND tr_rules.name = :param01 AND tr_rules.io_type = 0 AND tr_msg_in.is_new = true AND tr_msg_in.recv_count > 0" +
                " ORDER BY tr_msg_in.\"id\"", new string[] { tr_rule_name }, out q, true, true);
            while (q.Read())
            {
                ids.Add(Convert.ToInt64(q["id"]));
            }
            q.Close();
        }

        /// <summary>
        /// Reads name=value lines from a trigger file. Names are trimmed and lowercased; a later
        /// duplicate name overwrites an earlier one; lines without '=' or starting with it are
        /// ignored. "Mode = fast" gives key "mode" and value "fast".
        /// </summary>
        protected void read_file_vars(string full_f_path)
        {
            file_vars = new Dictionary<string, string>();
            file_rt_error = "";
            try
            {
                string[] lines = File.ReadAllLines(full_f_path, Encoding.Default);
                for (int i = 0; i < lines.Length; i++)
                {
                    int eq_pos = lines[i].IndexOf('=');
                    if (eq_pos > 0)
                    {
                        file_vars[lines[i].Substring(0, eq_pos).Trim().ToLower()] = lines[i].Substring(eq_pos + 1).Trim();
                    }
                }
            }
            catch (Exception ex)
            {
                // On a read failure the dictionary stays non-null but may be partly filled, and
                // the error text becomes the status reported by get_file_rt_error_status.
                file_rt_error = "Ошибка чтения триггерного файла " + full_f_path + ": " + ex.Message;
            }
        }

        /// <summary>
        /// true - если параметры триггерного файла шага не получены (err_txt - причина).
        /// </summary>
        public bool get_file_rt_error_status(out string err_txt)
        {
            // Also reports an error when the step had no trigger condition at all, since file_vars
            // then stays null.
            err_txt = file_rt_error;
            if (file_vars == null && err_txt == "")
            {
                err_txt = "Триггерный файл с параметрами не найден!";
            }
            return err_txt != "";
        }

        public string get_file_var_value(string var_name)
        {
            string res = "";
            // Lookup is case-insensitive because keys were lowercased when read; a missing name or
            // a missing trigger file gives "".
            if (file_vars != null && file_vars.TryGetValue(var_name.ToLower(), out res))
            {
                return res;
            }
            return "";
        }

        //------------------------------------------------------------------ разбор входной маски

        /// <summary>
        /// Номер шага назад, на результаты которого ссылается входная строка (&lt;RES&gt; - 1,
        /// &lt;RES:n&gt; - n), либо -1, если строка не ссылается на результаты шагов.
        /// </summary>
        public static int check_input_prev_numb(string in_str)
        {
            // Only the first reference in the string counts. <RES:0> returns 0, which
            // fill_input_runtime_values does not take as a step reference; a number too large for
            // int makes int.Parse throw.
            Match m = Regex.Match(in_str, "<RES(:([0-9]+))?>");
            if (!m.Success)
            {
                return -1;
            }
            if (m.Groups[2].Success)
            {
                return int.Parse(m.Groups[2].Value);
            }
            return 1;
        }

        /// <summary>
        /// Отделяет от входной маски условие после "&lt;&lt;" или "&lt;=". Возвращает маску
        /// терминального (триггерного) файла либо "", задержку в мсек. и признак триггерного файла
        /// с параметрами; mask получает маску входных файлов без условия.
        /// </summary>
        public static string get_pred_mask(ref string mask, out int delay_msecs, out bool rt_flag)
        {
            delay_msecs = 0;
            rt_flag = false;
            // Whichever operator comes first wins; with "<=" first, the condition is a trigger
            // file with parameters.
            int pos_term = mask.IndexOf("<<");
            int pos_trig = mask.IndexOf("<=");
            int pos = pos_term;
            if (pos_trig >= 0 && (pos < 0 || pos_trig < pos))
            {
                pos = pos_trig;
                rt_flag = true;
            }
            if (pos < 0)
            {
                return "";
            }

            // For "C:\in\* << 10 sec", mask becomes "C:\in\*" and pred becomes "10 sec".
            string pred = mask.Substring(pos + 2).Trim();
            mask = mask.Substring(0, pos).Trim();

            if (!rt_flag)
            {
                // Only a terminal condition can be a delay: "10 sec" gives delay_msecs 10000 and
                // no terminal mask. Any other text is taken as a terminal file mask.
                Match m = Regex.Match(pred, "^([0-9]+)\\s*sec$", RegexOptions.IgnoreCase);
                if (m.Success)
                {
                    delay_msecs = int.Parse(m.Groups[1].Value) * 1000;
                    return "";
                }
            }
            else if (pred != "" && pred.IndexOf('\\') < 0)
            {
                // триггерный файл без пути - ищется в папке входных файлов
                pred = file_utils.get_path(mask) + "\\" + pred;
            }
            return pred;
        }

        //------------------------------------------------------------------ результаты

        public void fill_res_value(RCOpArgDescriptor res_param, EnStrProcType proc_type, int n_x = 0,
            RCRuntimeStore store = null, bool add_files = false)
        {
            // Clears old values first, so an empty mask leaves the result parameter with no
            // values.
            res_param.clear_rt_values();
            string mask = res_param.get_filled_text().Trim();
            if (mask == "")
            {
                return;
            }

            List<string> res_values = new List<string>();
            string[] in_files = new string[0];
            // Results are derived from the input values that the current step's
            // fill_input_runtime_values stored; without them in_files stays empty.
            if (cur_in_param != null)
            {
                cur_in_param.get_rt_values(out in_files);
            }

            // One result per input file. <I> is the 1-based position of the file, and otch_n is
            // its 0-based position, so each file gets its own report date from the store.
            if (proc_type == EnStrProcType.STR_PROC_TYPE_N_ON_N)
            {
                for (int i = 0; i < in_files.Length; i++)
                {
                    tmp_vars.set_input_full_name(in_files[i].Replace('/', '\\'));
                    res_values.Add(make_res_value(mask, store, tmp_vars.get_res_name(), tmp_vars.get_res_ext(),
                        get_dir_short_name(tmp_vars.get_res_dir()), i + 1, i, null));
                }
            }
            else if (proc_type == EnStrProcType.STR_PROC_TYPE_N_ON_X)
            {
                // The name, extension and folder come only from the first input file. <I> is n_x
                // when positive, otherwise the running call count, and otch_n -1 selects the
                // document's report date.
                op_call_counter++;
                string res_name = "", res_ext = "", sub_dir = "";
                if (in_files.Length > 0)
                {
                    tmp_vars.set_input_full_name(in_files[0].Replace('/', '\\'));
                    res_name = tmp_vars.get_res_name();
                    res_ext = tmp_vars.get_res_ext();
                    sub_dir = get_dir_short_name(tmp_vars.get_res_dir());
                }
                res_values.Add(make_res_value(mask, store, res_name, res_ext, sub_dir, n_x > 0 ? n_x : op_call_counter, -1, null));
            }
            else if (proc_type == EnStrProcType.STR_PROC_TYPE_FUNARJ)
            {
                // One result per file inside each archive. <I> is the archive's number and <I2>
                // the entry's number. res_indexes records result positions: archives of 3 and 2
                // files give 5 results with indexes [0,1,2] and [3,4].
                for (int a_i = 0; a_i < arch_vals.Count; a_i++)
                {
                    RCTempVarStore.RCInValToOut arch = arch_vals[a_i];
                    arch.res_indexes.Clear();
                    for (int f_i = 0; f_i < arch.files.Length; f_i++)
                    {
                        tmp_vars.set_input_arch_name(arch.files[f_i], file_utils.get_short_f_name(arch.val_name.Replace('/', '\\')));
                        RCRuntimeStore arch_store = store;
                        if (arch_store == null)
                        {
                            // The entry's own file name, after the last backslash, names the store
                            // built for it when the caller passes none.
                            string entry_name = arch.files[f_i].Replace('/', '\\').TrimEnd('\\');
                            entry_name = entry_name.Substring(entry_name.LastIndexOf('\\') + 1);
                            arch_store = new RCRuntimeStore(entry_name, "", "", DateTime.MinValue, tmp_vars.get_arch_name());
                        }
                        arch.res_indexes.Add(res_values.Count);
                        res_values.Add(make_res_value(mask, arch_store, tmp_vars.get_res_name(), tmp_vars.get_res_ext(),
                            get_dir_short_name(file_utils.get_path(arch.val_name)), a_i + 1, -1, f_i + 1));
                    }
                }
            }

            for (int i = 0; i < res_values.Count; i++)
            {
                // каталоги назначения создаются, если значение вычислено полностью
                res_param.rt_value_add_v2(res_values[i], res_values[i].IndexOf('<') < 0);
                // With add_files, results count as iteration outputs at once, and later
                // enumerations in the iteration exclude them.
                if (add_files && !iter_dest_files.Contains(res_values[i]))
                {
                    iter_dest_files.Add(res_values[i]);
                }
            }
        }

        /// <summary>
        /// Macros are expanded in a fixed order: store form macros, file-name macros, counters,
        /// date-time macros, and GUIDs last. GUID macros are replaced here only when no store is
        /// given.
        /// </summary>
        protected string make_res_value(string mask, RCRuntimeStore store, string res_name, string res_ext, string sub_dir,
            int i_val, int otch_n, int? i2_val)
        {
            // Incremented on every call, so without i2_val <I2> numbers results across the whole
            // step, even across several fill_res_value calls.
            op_res_counter++;
            string res = mask;
            if (store != null)
            {
                res = store.replace_form_macroses(res);
            }
            res = apply_file_name_vars(res, store, res_name, res_ext, sub_dir);
            res = base_utils.replace_key_st(res, "I", i_val.ToString());
            res = base_utils.replace_key_st(res, "I2", (i2_val.HasValue ? i2_val.Value : op_res_counter).ToString());
            // Each counter is read only when its macro is present, because every read takes a new
            // value from a database sequence.
            if (base_utils.contains_key_st(res, "IRD"))
            {
                res = base_utils.replace_key_st(res, "IRD", sget_ird_val(context, 0));
            }
            if (base_utils.contains_key_st(res, "IRD2"))
            {
                res = base_utils.replace_key_st(res, "IRD2", sget_ird_val(context, 1));
            }
            if (base_utils.contains_key_st(res, "IRD3"))
            {
                res = base_utils.replace_key_st(res, "IRD3", sget_ird_val(context, 2));
            }
            res = apply_date_time_vars_in_mask(res, store, otch_n, iter_dt);
            if (store == null)
            {
                res = replace_guid_vars(res);
            }
            return res;
        }

        /// <summary>
        /// Values stored under &lt;RES_NAME&gt; and &lt;SUB_DIR&gt; in the store override the ones
        /// derived from the input file. &lt;RES_EXT&gt; is taken from the store together with
        /// &lt;RES_NAME&gt;.
        /// </summary>
        protected static string apply_file_name_vars(string res, RCRuntimeStore store, string res_name, string res_ext, string sub_dir)
        {
            if (store != null && store.key_exist("<RES_NAME>"))
            {
                res_name = store.get_val("<RES_NAME>");
                res_ext = store.get_val("<RES_EXT>");
            }
            if (store != null && store.key_exist(RCRuntimeStore.RT_MACR_SUBDIR))
            {
                sub_dir = store.get_val(RCRuntimeStore.RT_MACR_SUBDIR);
            }
            res = res.Replace("<RES_NAME>", res_name);
            res = res.Replace("<RES_EXT>", res_ext);
            res = res.Replace(RCRuntimeStore.RT_MACR_SUBDIR, sub_dir);
            return res;
        }

        /// <summary>
        /// One GUID serves both macros in a string, so the plain form and the form without hyphens
        /// stay the same identifier.
        /// </summary>
        protected static string replace_guid_vars(string res)
        {
            if (res.Contains(RCRuntimeStore.RT_MACR_VPBR_GUID) || res.Contains(RCRuntimeStore.RT_MACR_VPBR_GUID_ST))
            {
                string guid = Guid.NewGuid().ToString();
                res = res.Replace(RCRuntimeStore.RT_MACR_VPBR_GUID, guid);
                res = res.Replace(RCRuntimeStore.RT_MACR_VPBR_GUID_ST, guid.Replace("-", ""));
            }
            return res;
        }

        /// <summary>
        /// Returns the last folder name: "C:\a\b\" gives "b", and a path with no backslash is
        /// returned with trailing backslashes trimmed.
        /// </summary>
        protected static string get_dir_short_name(string dir)
        {
            int pos = dir.TrimEnd('\\').LastIndexOf('\\');
            return dir.TrimEnd('\\').Substring(pos + 1);
        }

        /// <summary>
        /// Вычисление маски N на X без контекста правила (каталоги резервного копирования и т.п.):
        /// каталог назначения создается.
        /// </summary>
        public static string fill_res_value_mini_n_x(string mask, RCRuntimeStore store)
        {
            // No rule context is available here, so counters, <I> and the per-iteration time do
            // not apply; date macros use the current time.
            string res = mask;
            if (store != null)
            {
                res = store.replace_form_macroses(res);
            }
            res = apply_file_name_vars(res, store, "", "", "");
            res = apply_date_time_vars_in_mask(res, store, -1, null);
            if (store == null)
            {
                res = replace_guid_vars(res);
            }
            return RCOpArgDescriptor.complete_dir(res);
        }

        /// <summary>
        /// Вычисление имени файла по маске с сеансовым хранилищем (подкаталог, время и счетчики сеанса).
        /// </summary>
        public static string s_apply_vars_in_mask_cash_store(string mask, RCTempCashStore cash_store, RCRuntimeStore store, RCWorkContext wc)
        {
            // The session store supplies the subfolder, its own IRD counters and its fixed time,
            // so names built in one session stay consistent.
            string res = mask;
            if (store != null)
            {
                res = store.replace_form_macroses(res);
            }
            res = apply_file_name_vars(res, store, "", "", cash_store.get_sub_dir());
            if (base_utils.contains_key_st(res, "IRD"))
            {
                res = base_utils.replace_key_st(res, "IRD", cash_store.get_ird_val(0, wc));
            }
            if (base_utils.contains_key_st(res, "IRD2"))
            {
                res = base_utils.replace_key_st(res, "IRD2", cash_store.get_ird_val(1, wc));
            }
            if (base_utils.contains_key_st(res, "IRD3"))
            {
                res = base_utils.replace_key_st(res, "IRD3", cash_store.get_ird_val(2, wc));
            }
            res = apply_date_time_vars_in_mask(res, store, -1, cash_store.get_dt_now());
            if (store == null)
            {
                res = replace_guid_vars(res);
            }
            return res;
        }

        //------------------------------------------------------------------ архивы (FUNARJ)

        public void addArchVal(string arch_full_path, List<string> arch_files)
        {
            // The result positions of this archive are filled in later, by a FUNARJ call to
            // fill_res_value.
            arch_vals.Add(new RCTempVarStore.RCInValToOut(arch_full_path, arch_files));
        }

        /// <summary>
        /// Returns the result positions of the first archive registered under that path; the list
        /// is empty before fill_res_value has run or for an unknown path.
        /// </summary>
        public void get_indexes_for_input_arch(string arch_full_path, out List<int> out_indexes)
        {
            out_indexes = new List<int>();
            for (int i = 0; i < arch_vals.Count; i++)
            {
                if (arch_vals[i].val_name == arch_full_path)
                {
                    out_indexes.AddRange(arch_vals[i].res_indexes);
                    return;
                }
            }
        }

        //------------------------------------------------------------------ дата и время

        public static bool st_contains_OTCH_DATE_MACROS(string st)
        {
            return st.IndexOf(MACR_OTCH_DATE) > -1;
        }

        /// <summary>
        /// Подставляет в маску макросы даты-времени (&lt;yyyy MM dd HH mm ss&gt;) на момент dt (по
        /// умолчанию - текущий) и макросы отчетной даты &lt;OTCH_DATE[:формат]&gt; из хранилища
        /// (otch_n - номер входного файла в списке отчетных дат, -1 - дата документа).
        /// </summary>
        public static string apply_date_time_vars_in_mask(string mask, RCRuntimeStore store, int otch_n, DateTime? dt)
        {
            // Without dt the current time is used, so macros in one mask can differ from those in
            // another mask expanded a moment later.
            DateTime now_dt = dt.HasValue ? dt.Value : DateTime.Now;
            StringBuilder res = new StringBuilder();
            int pos = 0;
            while (pos < mask.Length)
            {
                // Text outside macros is copied as is; a '<' with no closing '>' ends the scan and
                // the rest is copied unchanged.
                int s_pos = mask.IndexOf('<', pos);
                int e_pos = (s_pos < 0) ? -1 : mask.IndexOf('>', s_pos);
                if (s_pos < 0 || e_pos < 0)
                {
                    res.Append(mask.Substring(pos));
                    break;
                }
                res.Append(mask.Substring(pos, s_pos - pos));
                string macr = mask.Substring(s_pos + 1, e_pos - s_pos - 1);
                // For "<a<yyyy>" the text "<a" is copied and scanning restarts at the inner '<',
                // so "<yyyy>" is still expanded.
                int inner_s = macr.LastIndexOf('<');
                if (inner_s >= 0)
                {
                    // '<' внутри - начало макроса ниже
                    res.Append(mask.Substring(s_pos, inner_s + 1));
                    pos = s_pos + inner_s + 1;
                    continue;
                }

                // "<OTCH_DATE>" uses the format "yyyy-MM-dd", and "<OTCH_DATE:yyyyMMdd>" uses
                // "yyyyMMdd". A missing store or report date throws, so a name is never built with
                // an empty date.
                if (macr.StartsWith(MACR_OTCH_DATE.Substring(1)) &&
                    (macr.Length == MACR_OTCH_DATE.Length - 1 || macr[MACR_OTCH_DATE.Length - 1] == ':'))
                {
                    string fmt = (macr.Length == MACR_OTCH_DATE.Length - 1) ? "yyyy-MM-dd" : macr.Substring(MACR_OTCH_DATE.Length);
                    DateTime otch_dt = (store != null) ? store.get_otch_date(otch_n) : DateTime.MinValue;
                    if (otch_dt == DateTime.MinValue)
                    {
                        throw new SystemException("Не определена отчетная дата для подстановки в маску " + mask);
                    }
                    res.Append(format_date_tokens(fmt, otch_dt));
                }
                else if (is_date_time_macros(macr))
                {
                    res.Append(format_date_tokens(macr, now_dt));
                }
                else
                {
                    // Other macros are kept unchanged, so later replacements such as <I> or store
                    // macros still find them.
                    res.Append('<').Append(macr).Append('>');
                }
                pos = e_pos + 1;
            }
            return res.ToString();
        }

        /// <summary>
        /// Longer tokens come before their shorter forms, so "yyyy" is matched before "yy".
        /// </summary>
        protected static readonly string[] date_tokens = { "yyyy", "yy", "MM", "dd", "HH", "hh", "mm", "ss" };

        /// <summary>
        /// A macro counts as date-time only if it holds at least one token and no other letters or
        /// digits: "yyyy MM dd" qualifies, while "RES_NAME", "I" and "-" do not.
        /// </summary>
        protected static bool is_date_time_macros(string macr)
        {
            bool has_token = false;
            int i = 0;
            while (i < macr.Length)
            {
                string tok = get_date_token(macr, i);
                if (tok != null)
                {
                    has_token = true;
                    i += tok.Length;
                    continue;
                }
                if (char.IsLetterOrDigit(macr[i]))
                {
                    return false;
                }
                i++;
            }
            return has_token;
        }

        protected static string get_date_token(string st, int pos)
        {
            for (int t = 0; t < date_tokens.Length; t++)
            {
                if (string.CompareOrdinal(st, pos, date_tokens[t], 0, date_tokens[t].Length) == 0)
                {
                    return date_tokens[t];
                }
            }
            return null;
        }

        /// <summary>
        /// Each token is formatted on its own and everything else is copied literally. All tokens
        /// have two or more characters, so .NET reads them as custom formats, not single-letter
        /// standard ones.
        /// </summary>
        protected static string format_date_tokens(string fmt, DateTime dt)
        {
            StringBuilder res = new StringBuilder();
            int i = 0;
            while (i < fmt.Length)
            {
                string tok = get_date_token(fmt, i);
                if (tok == null)
                {
                    res.Append(fmt[i]);
                    i++;
                    continue;
                }
                // hh - так же 24-часовой формат, как и HH
                res.Append(dt.ToString(tok == "hh" ? "HH" : tok));
                i += tok.Length;
            }
            return res.ToString();
        }

        //------------------------------------------------------------------ счетчики

        /// <summary>
        /// 36-ричная запись значения, дополненная нулями до ширины width.
        /// </summary>
        public static string int_to_36(int val, int width)
        {
            // Zero still yields "0" because the loop body runs once. For 100 and width 4: 100 % 36
            // = 28 gives 'S', and 100 / 36 = 2 gives '2', so "2S" is padded to "002S".
            const string digits = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ";
            string res = "";
            do
            {
                res = digits[val % 36] + res;
                val /= 36;
            } while (val > 0);
            while (res.Length < width)
            {
                res = "0" + res;
            }
            return res;
        }

        /// <summary>
        /// Очередное значение суточного счетчика правила (cnt: 0 - IRD, 1 - IRD2, 2 - IRD3).
        /// </summary>
        public static string sget_ird_val(RCWorkContext wc, int cnt)
        {
            // A negative rule id means no rule is running, and the counter is refused.
            long rule_id = wc.get_curr_rule_id_long();
            if (rule_id < 0)
            {
                throw new SystemException("Счетчик IRD используется вне правила");
            }
            // Each rule has its own daily counters, stored with c_id 100, 101 or 102 and sequence
            // positions 0 to 2.
            return next_counter_val(wc.get_db_con(), rule_id, 100 + cnt, cnt, true, 0).ToString();
        }

        /// <summary>
        /// Очередное значение общего счетчика (правило 999999, c_id = ird_index) в формате format;
        /// not_daily - счетчик не сбрасывается по дням; min_val - начальное значение за сутки.
        /// </summary>
        public string get_ird_val(int ird_index, string format, bool not_daily = false, int min_val = 0)
        {
            // The shared counters are kept under rule id 999999. format is a .NET numeric format
            // string applied to the value, for example "D6" for six digits with leading zeros.
            long val = next_counter_val(context.get_db_con(), 999999, ird_index, ird_index, !not_daily, min_val);
            if (format != "")
            {
                return val.ToString(format);
            }
            return val.ToString();
        }

        protected static long next_counter_val(PsDb db_conn, long rule_id, int c_id, int seq_pos, bool daily, int min_val)
        {
            // Each rule id and position has its own database sequence; the table row stores only
            // the date of the last reset.
            string seq_name = RCRule.get_seq_IRD_name(rule_id, seq_pos);
            // Dates are compared as short-date text in the current culture, so the stored value
            // depends on the service's culture settings.
            string today = DateTime.Now.Date.ToShortDateString();
            string[] key_pars = new string[] { rule_id.ToString(), c_id.ToString() };
            string prev_date = "";
            NpgsqlDataReader reader = null;
            db_conn.do_exec_query_par("SELECT val FROM s_rules_indexes WHERE rule_id = CAST(:param01 AS bigint) AND c_id = CAST(:param02 AS integer)",
                key_pars, out reader, true, true);
            bool row_exists = reader.Read();
            if (row_exists)
            {
                prev_date = reader["val"] as string;
            }
            reader.Close();

            // min_val sets the value a counter restarts from; zero or less means 1.
            int start_val = (min_val > 0) ? min_val : 1;
            if (!row_exists)
            {
                // First use of a counter: any old sequence with the same name is dropped and
                // recreated, restarted at start_val, and today's date is recorded.
                db_conn.do_command_query("DROP SEQUENCE IF EXISTS " + seq_name, true, true);
                db_conn.do_command_query("CREATE SEQUENCE " + seq_name + " INCREMENT 1  MINVALUE 1  MAXVALUE 9223372036854775807  START 1  CACHE 1 ", true, true);
                db_conn.restart_seq_val(seq_name, start_val, true);
                db_conn.do_command_query_par("INSERT INTO s_rules_indexes(rule_id, c_id, val) VALUES (CAST(:param01 AS bigint), CAST(:param02 AS integer), :param03)",
                    new string[] { rule_id.ToString(), c_id.ToString(), today }, true, true);
            }
            else if (daily && prev_date != today)
            {
                // новые сутки - счетчик начинается заново
                db_conn.restart_seq_val(seq_name, start_val, true);
                // Runs only on the first use of a day; counters with daily false keep counting
                // across days.
                db_conn.do_command_query_par("UPDATE s_rules_indexes SET val = :param03 WHERE rule_id = CAST(:param01 AS bigint) AND c_id = CAST(:param02 AS integer)",
                    new string[] { rule_id.ToString(), c_id.ToString(), today }, true, true);
            }
            // Every call advances the sequence, including the first one after a restart.
            return db_conn.get_seq_and_incr(seq_name, true);
        }

        //------------------------------------------------------------------ внешние приложения

        /// <summary>
        /// Строка запуска со ссылкой на результаты шага (&lt;RES&gt;, &lt;RES:n&gt;) дает по команде на
        /// каждый файл результата (полный путь в кавычках, &lt;RES_NAME&gt; и &lt;RES_EXT&gt; - его имя и
        /// расширение), иначе - одну команду. Макросы даты-времени подставляются.
        /// </summary>
        public void parse_app_exec_str(string exec_str, out List<string> exec_list)
        {
            // Date macros are expanded before the <RES> check, so every command built from one
            // string gets the same iteration time.
            exec_list = new List<string>();
            exec_str = apply_date_time_vars_in_mask(exec_str, null, -1, iter_dt);
            int prev_n = check_input_prev_numb(exec_str);
            if (prev_n < 0)
            {
                exec_list.Add(exec_str);
                return;
            }
            // The exact reference text is replaced, so every occurrence of the same <RES:n> in the
            // string gets the same file.
            string ref_st = Regex.Match(exec_str, "<RES(:[0-9]+)?>").Value;
            int idx = op_results.Count - prev_n;
            // A reference further back than the closed steps yields no commands, so no application
            // is started.
            if (idx < 0)
            {
                return;
            }
            for (int i = 0; i < op_results[idx].Count; i++)
            {
                string f_path = op_results[idx][i];
                // The path is quoted so that paths with spaces stay one argument; <RES_EXT> drops
                // the leading dot.
                string cmd = exec_str.Replace(ref_st, "\"" + f_path + "\"");
                cmd = cmd.Replace("<RES_NAME>", Path.GetFileNameWithoutExtension(f_path));
                cmd = cmd.Replace("<RES_EXT>", Path.GetExtension(f_path).TrimStart('.'));
                exec_list.Add(cmd);
            }
        }
    }
}
