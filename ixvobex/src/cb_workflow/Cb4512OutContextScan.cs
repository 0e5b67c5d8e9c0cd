/*
 * Collects outgoing document files and their signatures, groups them by name, registers each group
 * in the database and sorts the results into successful and failed file lists. A caller builds the
 * object, feeds files through add_source_doc_file and add_alarm_file, optionally sets notification
 * recipients, then calls check_and_sort once and reads results with get_succ_and_error_stat.
 * Incoming files go into four document buckets and four matching signature buckets, chosen by name
 * prefix and one character of the name. check_and_sort builds per-name groups from each bucket,
 * moves them into a per-run temporary folder, registers them through Doc4512DbFactory and runs the
 * duplicate and linked-file checks. Error ids, error messages and the range of new database ids
 * build up in shared fields and decide at the end which files count as failed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using ixvobex;
using System.IO;

namespace cb_workflow
{
    /// <summary>
    /// Класс  может читать из различных источников: открытых папок, RCollor-собранных архивов RCF.
    /// Осуществляет проверки ошибок формирования ЭС и контроля и формирует архивы для последующей отправки. 
    /// </summary>
    class Cb4512OutContextScan
    {
        /// <summary>
        /// Read in the constructor before init_dirs runs, because init_dirs reads the outgoing
        /// errors folder from it.
        /// </summary>
        RCFns4512Config f_conf = null;
        PsDb db_conn = null;
        Doc4512DbFactory db_factory = null;
        List<RCNotifyFns4512> notifyes = null;
        protected DateTime? actual_date = null;
        uint send_mode = 0;//0-готовится к созданию файлов трансп.контейнеров, 1-к их отправке, 2-нет отправки (случай печати подтверждений)
        /// <summary>
        /// Set by init_dirs to per-run folders named by start time and a GUID; stays empty only if
        /// init_dirs is not reached.
        /// </summary>
        string dir_doc_outgoing = "";
        string dir_doc_tmp = "";
        /// <summary>
        /// Stays empty when the configuration gives no errors folder; otherwise it is the
        /// configured path with a timestamp appended.
        /// </summary>
        string dir_doc_outgoing_errors = "";

        /// <summary>
        /// Files passed through add_alarm_file; check_and_sort registers all of them together as a
        /// single error group, whatever their names.
        /// </summary>
        List<RFile4512Info> alarm_imput_files = new List<RFile4512Info>();

        /// <summary>
        /// Document files in four buckets, filled by add_source_doc_file from the PS or DC prefix
        /// and from whether the character at index 21 is '5' or '6'.
        /// </summary>
        List<RFile4512Info> esvt_files = new List<RFile4512Info>();
        List<RFile4512Info> eskr_files = new List<RFile4512Info>();
        List<RFile4512Info> ekvt_files = new List<RFile4512Info>();
        List<RFile4512Info> ekkr_files = new List<RFile4512Info>();

        /// <summary>
        /// Signature files (.SIG/.SIGN) for the same four buckets; check_and_sort sorts each one
        /// and binary-searches it for the signature of each document group.
        /// </summary>
        List<RFile4512Info> esvt_files_sig = new List<RFile4512Info>();
        List<RFile4512Info> eskr_files_sig = new List<RFile4512Info>();
        List<RFile4512Info> ekvt_files_sig = new List<RFile4512Info>();
        List<RFile4512Info> ekkr_files_sig = new List<RFile4512Info>();

        /// <summary>
        /// Every group registered in the database during check_and_sort, in registration order,
        /// later split into the success and error lists.
        /// </summary>
        List<Doc4512Requistes> processed_groups = new List<Doc4512Requistes>();

        /// <summary>
        /// Full file names filled at the end of check_and_sort and handed out by reference through
        /// get_succ_and_error_stat.
        /// </summary>
        List<string> processed_succ_files = new List<string>();
        List<string> processed_err_files = new List<string>();
        /// <summary>
        /// Distinct non-zero doc_type values of registered groups, in first-seen order.
        /// </summary>
        List<int> processed_doc_types = new List<int>();

        /// <summary>
        /// Database ids marked as failed; a group goes to the error list when its own _db_cache_id
        /// is in this set.
        /// </summary>
        HashSet<Int64> err_files_ids_set = new HashSet<Int64>();
        /// <summary>
        /// Short file name to error text, used for notifications; a later message for the same name
        /// overwrites the earlier one.
        /// </summary>
        SortedList<string, string> err_files_and_messages = new SortedList<string, string>();
        List<string> warn_messages = new List<string>();
        /// <summary>
        /// Range of ids created in this run; -1 means nothing has been registered, and the range is
        /// only used when both ends are set.
        /// </summary>
        Int64 new_id_start = -1;
        Int64 new_id_end = -1;




        /// <summary>
        /// Builds the per-run folders and the database factory. Throws if the base cache folders
        /// cannot be created.
        /// </summary>
        public Cb4512OutContextScan(uint _send_mode, PsDb db_c, string prog_dir, DateTime? _ref_date_time = null)
        {
            this.send_mode = _send_mode;
            // With no reference date, actual_date stays null, and the factory gets null as well.
            if (_ref_date_time != null)
            {
                this.actual_date = _ref_date_time;
            }
            
            this.db_conn = db_c;
            RCLocalDbConfig f_conf_raw = new RCLocalDbConfig(db_c);


            // Must come before init_dirs, which calls f_conf.get_dir_outgoing_errors.
            this.f_conf = f_conf_raw.get_current_fns4512_config();

            init_dirs(prog_dir);
            // Created last so it receives actual_date after it has been set.
            this.db_factory = new Doc4512DbFactory(this.db_conn, EDocIOType.DOC_OUT, actual_date);
        }

        /// <summary>
        /// No name checks here; check_and_sort later treats all of these files as one group with a
        /// fixed error message.
        /// </summary>
        public void add_alarm_file(string _full_f_name)
        {
            alarm_imput_files.Add(new RFile4512Info(_full_f_name));
        }

        /// <summary>
        /// Signs in_file with the sender's key into the temporary folder as the original name plus
        /// ".sig", returning the signature path or an empty string with err_txt set. SignFile gets
        /// the path by ref, so the path returned is whatever SignFile leaves there. Only
        /// SystemException is caught and turned into err_txt.
        /// </summary>
        protected string make_sig_file(string in_file, RCCryptoContact c_from, out string err_txt)
        {
            string result = "";
            err_txt = "";
            string out_file_name = Path.GetFileName(in_file) + ".sig";
            string out_file_path = Path.Combine(dir_doc_tmp, out_file_name);
            try
            {
                RCCryptoContext.SignFile(in_file, c_from, true, ref out_file_path, c_from.get_sign_mode());
            }
            catch (SystemException se)
            {
                out_file_path = "";
                err_txt = se.Message;
            }
            result = out_file_path;
            return result;
        }

        /// <summary>
        /// Добавляет файлы в список обработки. Можно отдельные файлы как *.sig или *.arj добавлять по отдельности, если они имеют общее имя (без расширений);
        /// однако файлы с расширениями *.pdf, *.tif и имеющие одинаковое имя будут добавлены сразу же архивом *.arj посредством дополнительного анализа файлов в группах.
        /// </summary>
        /// <param name="full_in_fpath">Полный путь к файлу</param>
        public bool add_source_doc_file(string full_in_fpath, RCCryptoContact c_from, out string _err_txt)
        {
            bool result = true;
            _err_txt = "";
            // The name and extension are upper-cased, so every comparison below is
            // case-insensitive with respect to the input.
            string file_name = Path.GetFileName(full_in_fpath).ToUpper();
            string f_ext = Path.GetExtension(full_in_fpath).ToUpper();

            // The check on index 21 below needs at least 22 characters; names shorter than 23 are
            // rejected before that.
            if (file_name.Length < 23)
            {
                _err_txt = "Имя файла не удовлетворяет исходному формату!";
                return false;
            }
            // When a signing contact is given, the file must be an unsigned source document:
            // archives (.A*) and existing signatures are refused, because this method will create
            // the signature itself.
            if (c_from != null)
            {
                if (f_ext.StartsWith(".A"))
                {
                    _err_txt = "В режиме формирования подписи - добавление Arj файлов запрещено, добавте на вход RCollector исходный документ.";
                    return false;
                }
            }
            if (c_from != null)
            {
                if (f_ext == ".SIG" || f_ext == ".SIGN")
                {
                    _err_txt = "В режиме формирования подписи - входной .sig/.sign файл не обрабатывается. Файл подписи исключен из обработки.";
                    return false;
                }
            }

            string sig_file = "";
            // The signature is made before the name is classified. On failure, nothing is added to
            // any bucket.
            if (c_from != null)
            {
                sig_file = make_sig_file(full_in_fpath, c_from, out _err_txt);
                if (_err_txt != "" || sig_file == "")
                {
                    return false;
                }
            }

            // The PS/DC prefix and whether this character is '5' or '6' pick the bucket. For
            // example, a "PS…" name with '5' at index 21 goes to eskr, and a "DC…" name with '3'
            // there goes to ekvt.
            char vk_id_first_char = file_name[21];
            bool vk_found = false;


            // The four blocks below are mutually exclusive, so each file lands in at most one
            // document or signature bucket; a generated signature goes to the signature bucket
            // that matches its document.
            if (file_name.IndexOf("PS") == 0 && vk_id_first_char != '5' && vk_id_first_char != '6')
            {
                if (f_ext == ".SIG" || f_ext == ".SIGN")
                {
                    esvt_files_sig.Add(new RFile4512Info(full_in_fpath));
                }
                else
                {
                    esvt_files.Add(new RFile4512Info(full_in_fpath));
                    if (sig_file != "")
                    {
                        esvt_files_sig.Add(new RFile4512Info(sig_file));
                    }
                }
                vk_found = true;
            }

            if (file_name.IndexOf("PS") == 0)
            {
                if (vk_id_first_char == '5' || vk_id_first_char == '6')
                {
                    if (f_ext == ".SIG" || f_ext == ".SIGN")
                    {
                        eskr_files_sig.Add(new RFile4512Info(full_in_fpath));
                    }
                    else
                    {
                        eskr_files.Add(new RFile4512Info(full_in_fpath));
                        if (sig_file != "")
                        {
                            eskr_files_sig.Add(new RFile4512Info(sig_file));
                        }
                    }
                    vk_found = true;
                }
            }

            if (file_name.IndexOf("DC") == 0 && vk_id_first_char != '5' && vk_id_first_char != '6')
            {
                if (f_ext == ".SIG" || f_ext == ".SIGN")
                {
                    ekvt_files_sig.Add(new RFile4512Info(full_in_fpath));
                }
                else
                {
                    ekvt_files.Add(new RFile4512Info(full_in_fpath));
                    if (sig_file != "")
                    {
                        ekvt_files_sig.Add(new RFile4512Info(sig_file));
                    }
                }
                vk_found = true;
            }

            if (file_name.IndexOf("DC") == 0)
            {
                if (vk_id_first_char == '5' || vk_id_first_char == '6')
                {
                    if (f_ext == ".SIG" || f_ext == ".SIGN")
                    {
                        ekkr_files_sig.Add(new RFile4512Info(full_in_fpath));
                    }
                    else
                    {
                        ekkr_files.Add(new RFile4512Info(full_in_fpath));
                        if (sig_file != "")
                        {
                            ekkr_files_sig.Add(new RFile4512Info(sig_file));
                        }
                    }
                    vk_found = true;
                }
            }

            // Names starting with neither PS nor DC end up here and are rejected with the same
            // message as short names.
            if (!vk_found)
            {
                _err_txt = "Имя файла не удовлетворяет исходному формату!";
                return false;
            }


            return result;
        }

        /// <summary>
        /// Registers a whole list of files as one failed group: it moves them into the temporary
        /// folder, records a fixed "same name, different extensions" error and marks all its ids as
        /// failed. Returns false for an empty list or when the move fails; a failed move is only
        /// logged and the files are left out.
        /// </summary>
        protected bool add_err_file_group(List<RFile4512Info> file_group)
        {
            string note_err_msg = "";
            if (file_group.Count == 0)
            {
                return false;
            }

            bool result = true;

            //необходимо перед архивацией (открытием на запись из RCF архива) перенести файлы во временную папку
            string move_err_msg = "";
            List<string> g = new List<string>();
            for (int i = 0; i < file_group.Count; i++)
            {
                g.Add(file_group[i].f_name_full);
            }
            // Files must sit in the temporary folder before the factory reads them, and
            // f_name_full_cached is pointed there afterwards for that reason.
            if (!file_utils.safe_move_files_to_dir(g, dir_doc_tmp, out move_err_msg))
            {
                // file_group[0] is safe here because the empty case returned above.
                note_err_msg = "Файлы группы " + file_group[0].f_name_short_UK + " не удалось переместить во временную папку поэтому они были игнорированы.\r\n";
                note_err_msg += "Текст ошибки:" + move_err_msg + "\r\nСписок всех игнорированных файлов:\r\n";
                for (int i = 0; i < g.Count; i++)
                {
                    note_err_msg += g[i];
                }
                new REvent(ELogLevel.UA_LOG_ERROR, ELogType.UA_LOGT_SYSTEM, "Файлы группы " + file_group[0].f_name_short_UK + " были проигнорированы", note_err_msg).log();
                return false;
            }
            for (int i = 0; i < file_group.Count; i++)
            {
                file_group[i].f_name_full_cached = Path.Combine(dir_doc_tmp, file_group[i].f_name_short);
            }

            string err_msg = "Обнаружены файлы с одним именем и разными расширениями";
            string err_msg_long = "Обнаружены файлы с одним именем и разными расширениями,\r\nДанные файлы (или все загруженные файлы) должны быть удалены для дальнейшего создания трансп.архивов.";
            // The factory builds one requisites object for the whole list and registers it under
            // the outgoing and errors folders for the current send mode.
            Doc4512Requistes tmp = this.db_factory.read_file_specs_for_unknown_error(file_group, err_msg, err_msg_long);
            this.db_factory.register_doc_file_db(tmp, dir_doc_outgoing, dir_doc_outgoing_errors, send_mode);
            List<Int64> ids = new List<long>();
            // get_all_ids gathers the group's ids, including those of its sub-files, so every file
            // of the group is marked failed.
            tmp.get_all_ids(ids);
            HashSet<Int64> tmp_errors_set = new HashSet<Int64>();
            for (int j = 0; j < ids.Count; j++)
            {
                tmp_errors_set.Add(ids[j]);
            }
            this.err_files_and_messages[tmp.short_file_name] = err_msg_long;
            // Only the first registered group sets the start of the id range; the end is moved to
            // the last id of each group that follows.
            if (this.new_id_start == -1)
            {
                this.new_id_start = tmp._db_cache_id;
            }
            for (int j = 0; j < ids.Count; j++)
            {
                this.new_id_end = ids[j];
            }
            err_files_ids_set.UnionWith(tmp_errors_set);
            processed_groups.Add(tmp);

            return result;
        }
        /// <summary>
        /// Handles one group of same-named documents: it finds the matching signature, moves the
        /// files to the temporary folder, may pack a large document into an archive, registers the
        /// group and records errors and id ranges. Returns false for an empty group, a failed move
        /// or a phantom duplicate; check_and_sort ignores the return value.
        /// </summary>
        protected bool check_file_group(List<RFile4512Info> file_group, RFile4512Info[] sig_array, out string note_err_msg)
        {
            note_err_msg = "";
            if (file_group.Count == 0)
            {
                return false;
            }

            bool result = true;

            RFile4512Info file_obj = new RFile4512Info(file_group[0]);
            string file_obj_name = file_obj.f_name_short_UK;
            if (file_obj_name.IndexOf("DC") == 0 && file_obj_name.Length > 34)
            {
                file_obj_name = "PS" + file_obj_name.Substring(2, 32);
            }

            List<RFile4512Info> sig_ref_list = new List<RFile4512Info>();

            // For an archive, the ".ARJ" is cut from the short name and six candidate signature
            // names are built for the packed document (TIF, TIFF or PDF, each with SIG or SIGN).
            // For example, X.ARJ gives X.TIF.SIG, X.TIF.SIGN, X.TIFF.SIGN, X.TIFF.SIG, X.PDF.SIGN
            // and X.PDF.SIG, searched in that order.
            if (file_obj.f_extension == ".ARJ")
            {
                // file_obj is a copy, so trimming its name does not change the entry in
                // file_group.
                file_obj.f_name_short = file_obj.f_name_short.Remove(file_obj.f_name_short.Length - 4);
                RFile4512Info one_ref_name = new RFile4512Info(file_obj);
                one_ref_name.f_name_short = one_ref_name.f_name_short + ".TIF.SIG";
                one_ref_name.f_extension = ".SIG";
                sig_ref_list.Add(one_ref_name);

                one_ref_name = new RFile4512Info(file_obj);
                one_ref_name.f_name_short = one_ref_name.f_name_short + ".TIF.SIGN";
                one_ref_name.f_extension = ".SIGN";
                sig_ref_list.Add(one_ref_name);
                one_ref_name = new RFile4512Info(file_obj);
                one_ref_name.f_name_short = one_ref_name.f_name_short + ".TIFF.SIGN";
                one_ref_name.f_extension = ".SIGN";
                sig_ref_list.Add(one_ref_name);
                one_ref_name = new RFile4512Info(file_obj);
                one_ref_name.f_name_short = one_ref_name.f_name_short + ".TIFF.SIG";
                one_ref_name.f_extension = ".SIG";
                sig_ref_list.Add(one_ref_name);
                one_ref_name = new RFile4512Info(file_obj);
                one_ref_name.f_name_short = one_ref_name.f_name_short + ".PDF.SIGN";
                one_ref_name.f_extension = ".SIGN";
                sig_ref_list.Add(one_ref_name);
                one_ref_name = new RFile4512Info(file_obj);
                one_ref_name.f_name_short = one_ref_name.f_name_short + ".PDF.SIG";
                one_ref_name.f_extension = ".SIG";
                sig_ref_list.Add(one_ref_name);
            }
            else
            {
                // For other extensions the signature candidates are the full short name plus
                // ".SIG" or ".SIGN".
                RFile4512Info one_ref_name = new RFile4512Info(file_obj);
                one_ref_name.f_name_short = one_ref_name.f_name_short + ".SIG";
                one_ref_name.f_extension = ".SIG";
                sig_ref_list.Add(one_ref_name);
                one_ref_name = new RFile4512Info(file_obj);
                one_ref_name.f_name_short = one_ref_name.f_name_short + ".SIGN";
                one_ref_name.f_extension = ".SIGN";
                sig_ref_list.Add(one_ref_name);
            }

            int pos = -1;
            for (int i = 0; i < sig_ref_list.Count; i++)
            {
                // The binary search needs sig_array sorted by the same comparison that
                // RFile4512Info uses; check_and_sort sorts each signature array before calling
                // here.
                pos = Array.BinarySearch(sig_array, sig_ref_list[i]);
                if (pos >= 0)
                {
                    // Only the first match is taken and put at index 1, so the document stays at
                    // index 0 and its signature comes right after it; the packing check below
                    // depends on this order.
                    file_group.Insert(1, sig_array[pos]);
                    break;
                }
            }

            //необходимо перед архивацией (открытием на запись из RCF архива) перенести файлы во временную папку
            string move_err_msg = "";
            List<string> g = new List<string>();
            for (int i = 0; i < file_group.Count; i++)
            {
                g.Add(file_group[i].f_name_full);
            }
            // After a failed move the group is neither registered nor added to processed_groups,
            // so its files appear in neither result list; only the message is recorded.
            if (!file_utils.safe_move_files_to_dir(g, dir_doc_tmp, out move_err_msg))
            {
                note_err_msg = "Файлы группы " + file_group[0].f_name_short_UK + " не удалось переместить во временную папку поэтому они были игнорированы.\r\n";
                note_err_msg += "Текст ошибки:" + move_err_msg + "\r\nСписок всех игнорированных файлов:\r\n";
                for (int i = 0; i < g.Count; i++)
                {
                    note_err_msg += g[i];
                }
                new REvent(ELogLevel.UA_LOG_ERROR, ELogType.UA_LOGT_SYSTEM, "Файлы группы " + file_group[0].f_name_short_UK + " были проигнорированы", note_err_msg).log();
                this.err_files_and_messages[file_group[0].f_name_short] = note_err_msg;
                return false;
            }
            for (int i = 0; i < file_group.Count; i++)
            {
                file_group[i].f_name_full_cached = Path.Combine(dir_doc_tmp, file_group[i].f_name_short);
            }

            // A large document is packed only when the group is exactly document plus signature
            // and the configuration allows it. Groups with extra same-name files, or with no
            // signature found, are registered as they are.
            if (file_group.Count == 2 && file_group[1].is_sign_file() && file_group[0].is_doc_file() && file_group[0].is_have_size_margin() && this.f_conf.get_pack_large_dc_files())
            {
                List<string> packed_files = new List<string>();
                List<string> input_files = new List<string>();
                input_files.Add(file_group[0].f_name_full_cached);
                string one_ref_name = Path.Combine(dir_doc_tmp, file_group[0].f_name_short_UK + ".arj");
                List<string> arg_catalog = new List<string>();
                // The document is packed into "<name>.arj" in the temporary folder; arg_catalog
                // receives the extra files the archiver reports.
                if (!CRMyArj.ArjFiles(input_files, one_ref_name, out note_err_msg, 5120, arg_catalog))
                {
                    note_err_msg = "При попытке архивации файла " + file_group[0].f_name_short_UK + " возникла ошибка: " + note_err_msg;
                    new REvent(ELogLevel.UA_LOG_ERROR, ELogType.UA_LOGT_SYSTEM, "При попытке архивации файла " + file_group[0].f_name_short_UK + " возникла ошибка!", note_err_msg).log();
                    // If packing fails, the error is logged and recorded, but the group is still
                    // registered below with the unpacked document.
                    this.err_files_and_messages[file_group[0].f_name_short] = note_err_msg;
                }
                else
                {
                    // The first entry now points at the archive, and each catalog file is
                    // appended. The index i + 2 holds because the group had exactly two entries
                    // before, so the first catalog file goes to index 2, the next to 3, and so on.
                    file_group[0].recreate(one_ref_name);
                    for (int i = 0; i < arg_catalog.Count; i++)
                    {
                        file_group.Add(new RFile4512Info(arg_catalog[i]));
                        file_group[i + 2].f_name_full_cached = arg_catalog[i];
                    }
                }
            }

            // Checking of the current day only is requested when the configuration asks for it and
            // send_mode is not 2.
            Doc4512Requistes curr_doc_group = this.db_factory.read_file_specs(file_group, send_mode != 2 && f_conf.check_es_curr_day_only);
            // A phantom duplicate returns before registration, so the group gets no ids, is not in
            // processed_groups and only adds a warning.
            if (f_conf.eliminate_fantom_dubles && this.db_factory.check_for_db_doubles_pre_insert(curr_doc_group))
            {
                this.warn_messages.Add("Обнаружен фантомный дубль, ЭС не будет добавлено в базу данных: " + curr_doc_group.short_file_name);
                return false;
            }
            this.db_factory.register_doc_file_db(curr_doc_group, dir_doc_outgoing, dir_doc_outgoing_errors, send_mode);

            List<Int64> ids = new List<long>();
            curr_doc_group.get_all_ids(ids);
            // Bit value 2 of doc_proc_status is what this class treats as the error flag: all of
            // the group's ids become failed and its long status text is recorded as its message.
            if ((curr_doc_group.doc_proc_status & 2u) > 0)
            {
                for (int i = 0; i < ids.Count; i++)
                {
                    err_files_ids_set.Add(ids[i]);
                }
                err_files_and_messages[curr_doc_group.short_file_name] = curr_doc_group.str_proc_status_long;
            }
            // new_id_start comes from the first group registered in this run, and new_id_end ends
            // up as the last id of the last registered group. check_and_sort clears a status flag
            // across this range.
            if (this.new_id_start == -1)
            {
                this.new_id_start = curr_doc_group._db_cache_id;
            }
            for (int i = 0; i < ids.Count; i++)
            {
                this.new_id_end = ids[i];
            }
            processed_groups.Add(curr_doc_group);
            if (curr_doc_group.doc_type != 0 && !processed_doc_types.Contains(curr_doc_group.doc_type))
            {
                processed_doc_types.Add(curr_doc_group.doc_type);
            }
            return result;
        }

        /// <summary>
        /// Производит предварительную подготовку готовых файлов для дальнейшей передачи в хранилище ESVD
        /// </summary>
        public void check_and_sort(RCWorkContext wc, RCFileRecoverer fr)
        {
            RFile4512Info[] esvt_files_arr = esvt_files.ToArray();
            RFile4512Info[] eskr_files_arr = eskr_files.ToArray();
            RFile4512Info[] ekvt_files_arr = ekvt_files.ToArray();
            RFile4512Info[] ekkr_files_arr = ekkr_files.ToArray();

            RFile4512Info[] esvt_files_sig_arr = esvt_files_sig.ToArray();
            RFile4512Info[] eskr_files_sig_arr = eskr_files_sig.ToArray();
            RFile4512Info[] ekvt_files_sig_arr = ekvt_files_sig.ToArray();
            RFile4512Info[] ekkr_files_sig_arr = ekkr_files_sig.ToArray();

            // Sorting puts files with the same short name next to each other, which the grouping
            // loops below need, and it makes the signature arrays usable for binary search.
            Array.Sort(esvt_files_arr);
            Array.Sort(eskr_files_arr);
            Array.Sort(ekvt_files_arr);
            Array.Sort(ekkr_files_arr);
            Array.Sort(esvt_files_sig_arr);
            Array.Sort(eskr_files_sig_arr);
            Array.Sort(ekvt_files_sig_arr);
            Array.Sort(ekkr_files_sig_arr);
            string note_err_msg = "";
            List<RFile4512Info> one_file_with_many_exts;
            string file_name_short;

            file_name_short = "";
            one_file_with_many_exts = null;
            // Each run of equal names becomes one group. With names A, A, B, index 0 collects [A,
            // A], index 1 is skipped because its name matches the current one, and index 2
            // collects [B].
            for (int i = 0; i < ekvt_files_arr.Length; i++)
            {
                if (ekvt_files_arr[i].f_name_short_UK != file_name_short)
                {
                    file_name_short = ekvt_files_arr[i].f_name_short_UK;
                    one_file_with_many_exts = new List<RFile4512Info>();
                    for (int j = i; j < ekvt_files_arr.Length; j++)
                    {
                        if (ekvt_files_arr[j].f_name_short_UK != file_name_short)
                        {
                            break;
                        }
                        one_file_with_many_exts.Add(ekvt_files_arr[j]);
                    }
                    // DC buckets are registered before PS buckets, so check_for_errors_db, which
                    // runs only after all four loops, can find DC records linked to a failed PS.
                    check_file_group(one_file_with_many_exts, ekvt_files_sig_arr, out note_err_msg);
                }
            }
            file_name_short = "";
            one_file_with_many_exts = null;
            for (int i = 0; i < ekkr_files_arr.Length; i++)
            {
                if (ekkr_files_arr[i].f_name_short_UK != file_name_short)
                {
                    file_name_short = ekkr_files_arr[i].f_name_short_UK;
                    one_file_with_many_exts = new List<RFile4512Info>();
                    for (int j = i; j < ekkr_files_arr.Length; j++)
                    {
                        if (ekkr_files_arr[j].f_name_short_UK != file_name_short)
                        {
                            break;
                        }
                        one_file_with_many_exts.Add(ekkr_files_arr[j]);
                    }
                    check_file_group(one_file_with_many_exts, ekkr_files_sig_arr, out note_err_msg);
                }
            }
            file_name_short = "";
            one_file_with_many_exts = null;
            for (int i = 0; i < esvt_files_arr.Length; i++)
            {
                if (esvt_files_arr[i].f_name_short_UK != file_name_short)
                {
                    file_name_short = esvt_files_arr[i].f_name_short_UK;
                    one_file_with_many_exts = new List<RFile4512Info>();
                    for (int j = i; j < esvt_files_arr.Length; j++)
                    {
                        if (esvt_files_arr[j].f_name_short_UK != file_name_short)
                        {
                            break;
                        }
                        one_file_with_many_exts.Add(esvt_files_arr[j]);
                    }
                    check_file_group(one_file_with_many_exts, esvt_files_sig_arr, out note_err_msg);
                }
            }
            file_name_short = "";
            one_file_with_many_exts = null;
            for (int i = 0; i < eskr_files_arr.Length; i++)
            {
                if (eskr_files_arr[i].f_name_short_UK != file_name_short)
                {
                    file_name_short = eskr_files_arr[i].f_name_short_UK;
                    one_file_with_many_exts = new List<RFile4512Info>();
                    for (int j = i; j < eskr_files_arr.Length; j++)
                    {
                        if (eskr_files_arr[j].f_name_short_UK != file_name_short)
                        {
                            break;
                        }
                        one_file_with_many_exts.Add(eskr_files_arr[j]);
                    }
                    check_file_group(one_file_with_many_exts, eskr_files_sig_arr, out note_err_msg);
                }
            }
            // The duplicate and linked-file checks are skipped in mode 2; they run only after
            // every group is registered, so duplicates within this run can be found too.
            if (send_mode != 2)
            {
                for (int i = 0; i < processed_groups.Count; i++)
                {
                    check_for_errors_db(processed_groups[i]);
                }
            }
            // Runs even when no alarm files were added; an empty list returns false at once.
            add_err_file_group(alarm_imput_files);

            // Deleted after every group has been moved, packed and registered, since all cached
            // paths point into this folder. The delete is recursive.
            Directory.Delete(dir_doc_tmp, true);

            for (int i = 0; i < processed_groups.Count; i++)
            {
                // Whether a group failed is decided by its main id only, and its sub-files follow
                // it into the same list.
                if (err_files_ids_set.Contains(processed_groups[i]._db_cache_id))
                {
                    processed_err_files.Add(processed_groups[i].full_file_name);
                    for (int j = 0; j < processed_groups[i].sub_files.Count; j++)
                    {
                        processed_err_files.Add(processed_groups[i].sub_files[j].full_file_name);
                    }
                }
                else
                {
                    processed_succ_files.Add(processed_groups[i].full_file_name);
                    for (int j = 0; j < processed_groups[i].sub_files.Count; j++)
                    {
                        processed_succ_files.Add(processed_groups[i].sub_files[j].full_file_name);
                    }
                }
            }
            // Runs only if at least one group was registered. It clears flag 1 on the ids from
            // new_id_start to new_id_end, waits a second, and then advances the named sequence.
            if (new_id_end != -1 && new_id_start != -1)
            {
                db_factory.clear_doc_proc_stat_flag(new_id_start, new_id_end, 1u);
                Thread.Sleep(1000);
                db_conn.get_seq_and_incr("f4512_sending_state_seq", false);
            }

        }

        /// <summary>
        /// Проверяет за текущие сутки на двойки. Кроме того, проверяет, если передавались ВК а она оказалась ошибочная - то не давать обрабатывать связанные ПС (его не существующий еще вывод контроля)
        /// </summary>
        /// <param name="curr_doc_group">док группа ЭС + подписи + зашифрованные subfiles</param>
        protected void check_for_errors_db(Doc4512Requistes curr_doc_group)
        {
            List<long> newer_doc_ids = null;
            List<DateTime> newer_doc_times = new List<DateTime>();
            List<string> newer_doc_names = new List<string>();
            // The factory fills the three lists in step. Index k of each describes the same
            // earlier document, with an empty name meaning no archive name is known.
            db_factory.check_for_db_doubles(curr_doc_group, out newer_doc_ids, out newer_doc_times, out newer_doc_names, 10);
            if (newer_doc_ids.Count > 0)
            {
                // A group already in error keeps its status, with the duplicate note appended; it
                // is already in err_files_ids_set from check_file_group.
                if ((curr_doc_group.doc_proc_status & 2u) > 0)
                {
                    string err_status_long_add = "";
                    string err_status_add = ", дублирование";
                    if (newer_doc_ids.Count > 1)
                    {
                        err_status_long_add = ";\r\nЗа текущий день обнаружены ранее загруженные документы с тем же именем:";
                        // Numbering starts at 1 while the lists start at 0. With two earlier
                        // documents, the lines are "1)" and "2)", and each shows the archive name
                        // when one is known, or else the load time.
                        for (int ii = 1; ii <= newer_doc_ids.Count; ii++)
                        {
                            if (newer_doc_names[ii - 1] != "")
                            {
                                err_status_long_add += "\r\n   " + ii + ") обнаружен ранее в архивн.файле " + newer_doc_names[ii - 1];
                            }
                            else
                            {
                                err_status_long_add += "\r\n   " + ii + ") был загружен ранее - в " + newer_doc_times[ii - 1].ToShortTimeString();
                            }
                        }
                    }
                    else
                    {
                        if (newer_doc_names[0] != "")
                        {
                            err_status_long_add = ";\r\nЗа текущий день обнаружен ранее загруженный документ (в арх. " + newer_doc_names[0] + ") с тем же именем";
                        }
                        else
                        {
                            err_status_long_add = ";\r\nЗа текущий день обнаружен ранее загруженный документ (" + newer_doc_times[0].ToShortTimeString() + ") с тем же именем";
                        }
                    }
                    List<long> ids = new List<long>();
                    curr_doc_group.get_all_ids(ids);
                    db_factory.upload_error_info(ids, curr_doc_group.str_proc_status_long + err_status_long_add, curr_doc_group.str_proc_status + err_status_add, ref curr_doc_group.err_group_id, false, dir_doc_outgoing_errors);
                }
                else
                {
                    // A group that had no error so far now fails as a duplicate: its status text
                    // is replaced, all its ids are marked failed and the message is recorded under
                    // its short name.
                    curr_doc_group.str_proc_status = "дублирование";
                    string new_status_long = "";
                    if (newer_doc_ids.Count > 1)
                    {
                        new_status_long = "За текущий день обнаружены ранее загруженные документы с тем же именем:";
                        for (int ii = 1; ii <= newer_doc_ids.Count; ii++)
                        {
                            if (newer_doc_names[ii - 1] != "")
                            {
                                new_status_long += "\r\n   " + ii + ") обнаружен ранее в архивн.файле " + newer_doc_names[ii - 1];
                            }
                            else
                            {
                                new_status_long += "\r\n   " + ii + ") был загружен ранее - в " + newer_doc_times[ii - 1].ToShortTimeString();
                            }
                        }
                    }
                    else
                    {
                        if (newer_doc_names[0] != "")
                        {
                            new_status_long = "За текущий день обнаружен ранее загруженный документ (в арх." + newer_doc_names[0] + ") с тем же именем";
                        }
                        else
                        {
                            new_status_long = "За текущий день обнаружен ранее загруженный документ (" + newer_doc_times[0].ToShortTimeString() + ") с тем же именем";
                        }
                    }
                    curr_doc_group.str_proc_status_long = new_status_long;
                    List<long> ids = new List<long>();
                    curr_doc_group.get_all_ids(ids);
                    db_factory.upload_error_info(ids, curr_doc_group.str_proc_status_long, curr_doc_group.str_proc_status, ref curr_doc_group.err_group_id, true, dir_doc_outgoing_errors);
                    for (int i = 0; i < ids.Count; i++)
                    {
                        err_files_ids_set.Add(ids[i]);
                    }
                    err_files_and_messages[curr_doc_group.short_file_name] = new_status_long;
                }
                // The earlier same-named documents are flagged too, so the duplicate is marked on
                // both sides.
                for (int i = 0; i < newer_doc_ids.Count; i++)
                {
                    db_factory.add_doc_proc_stat_flag(newer_doc_ids[i], CE4512DocProcStatus.DOC4512_IS_PRECHECK_ERROR, false);
                }
                return;
            }
            // здесь проверяем Если ошибка в ВК/КС то не обрабатываем ПС/КВ 
            List<long> out_ids = new List<long>();
            // Only a failed group of type 1 or 2 can make other records fail; the factory returns
            // the ids of the linked DC records and the names to report.
            if ((curr_doc_group.doc_proc_status & 2u) > 0)
            {
                if (curr_doc_group.doc_type == 2 || curr_doc_group.doc_type == 1)
                {
                    List<String> bad_pss = null;
                    db_factory.find_out_DC_array_by_PS(curr_doc_group, out out_ids, out bad_pss);
                    if (out_ids.Count > 0)
                    {
                        string err_status = "связанный PS файл не прошел проверку";
                        string add_err = "связанный файл " + curr_doc_group.short_file_name + " не прошел проверку перед отправкой";
                        // The linked records share the failed group's err_group_id through ref,
                        // and their names get the same message in err_files_and_messages.
                        db_factory.upload_error_info(out_ids, add_err, err_status, ref curr_doc_group.err_group_id, true, dir_doc_outgoing_errors);
                        for (int i = 0; i < out_ids.Count; i++)
                        {
                            err_files_ids_set.Add(out_ids[i]);
                        }
                        for (int i = 0; i < bad_pss.Count; i++)
                        {
                            err_files_and_messages[bad_pss[i]] = add_err;
                        }
                    }
                }
            }
        }
        protected void clear_tmp_status()
        {
        }

        /// <summary>
        /// Overwrites dest when it exists; any exception is logged, not thrown.
        /// </summary>
        protected void safe_copy(string source, string dest)
        {
            try
            {
                File.Copy(source, dest, true);
            }
            catch (Exception e)
            {
                new REvent(e).log();
            }
        }

        /// <summary>
        /// Replaces any earlier list and keeps only recipients of subtype NOTIFY_FNS_4512_OUT_ERR.
        /// </summary>
        public void set_notify_list(List<RCNotify> not_list)
        {
            notifyes = new List<RCNotifyFns4512>();
            for (int i = 0; i < not_list.Count; i++)
            {
                RCNotifyFns4512 tt = not_list[i] as RCNotifyFns4512;
                if (tt.not_sub_type == RCNotify4512Type.NOTIFY_FNS_4512_OUT_ERR)
                {
                    notifyes.Add(tt);
                }
            }
        }

        /// <summary>
        /// Two cleanup passes over the cache folder, one with no name filter and one for folders
        /// with "_db_tmp_" in their name, as made by init_dirs. Failures become warning events and
        /// are not thrown.
        /// </summary>
        public static void check_and_clear_old_cache_dirs(string base_dir)
        {
            string err_txt = "";
            file_utils.clear_subfolder_older(base_dir + "\\", 7, "", out err_txt); // исходные файлы в архивах
            if (err_txt != "")
            {
                new REvent(ELogLevel.UA_LOG_WARN, ELogType.UA_LOGT_SYSTEM, "Ошибка очистки временной папки по 4512-У", err_txt);
            }
            file_utils.clear_subfolder_older(base_dir + "\\", 7, "_db_tmp_", out err_txt); // внутренняя работа со сборкой БД
            if (err_txt != "")
            {
                new REvent(ELogLevel.UA_LOG_WARN, ELogType.UA_LOGT_SYSTEM, "Ошибка очистки временной папки по 4512-У", err_txt);
            }
        }
        /// <summary>
        /// Hands out the internal lists by reference, so callers see the same list objects. It then
        /// sends the collected error map to each recipient, but only when there are errors,
        /// recipients and notification sending is switched on in the SMTP settings.
        /// </summary>
        public void get_succ_and_error_stat(out List<string> _out_goods, out List<string> _out_errors, out List<int> doc_cats, out List<string> warn_msgs)
        {
            warn_msgs = warn_messages;
            _out_goods = processed_succ_files;
            _out_errors = processed_err_files;
            doc_cats = processed_doc_types;

            // notifyes is assigned only by set_notify_list, so that method has to be called first.
            if (err_files_and_messages.Count == 0 || notifyes.Count == 0)
            {
                return;
            }

            RCSmtpNoterConfig t_conf = new RCLocalDbConfig(db_conn).get_current_smtp_noter_config();
            if (!t_conf.noter_on)
            {
                new REvent(ELogLevel.UA_LOG_WARN, ELogType.UA_LOGT_USER, "Не можем отправить уведомление, так как отправка уведомлений выключена", "").log();
                return;
            }
            for (int i = 0; i < notifyes.Count; i++)
            {
                this.notifyes[i].try_send_notify_out_error_files(t_conf, err_files_and_messages);
            }
        }

        /// <summary>
        /// Makes sure the "4512U" and "out_cache" folders exist, throwing if they still do not
        /// after creation, then creates this run's outgoing and temporary folders and cleans up
        /// older ones.
        /// </summary>
        protected void init_dirs(string prog_dir)
        {
            string trans_guid = base_utils.create_file_guid();
            string dir4512 = prog_dir + "\\4512U";
            string loc_incom_dir = prog_dir + "\\4512U\\out_cache";
            if (!System.IO.Directory.Exists(dir4512))
            {
                System.IO.Directory.CreateDirectory(dir4512);
            }
            if (!System.IO.Directory.Exists(dir4512))
            {
                throw new SystemException("Не удалось инициализировать временную папку \"" + dir4512 + "\"");
            }
            if (!System.IO.Directory.Exists(loc_incom_dir))
            {
                System.IO.Directory.CreateDirectory(loc_incom_dir);
            }
            if (!System.IO.Directory.Exists(loc_incom_dir))
            {
                throw new SystemException("Не удалось инициализировать временную папку \"" + loc_incom_dir + "\"");
            }
            DateTime curr_time = DateTime.Now;
            // Both run folders share the same timestamp and GUID, so two instances started in the
            // same second still get different folders.
            dir_doc_outgoing = loc_incom_dir + "\\" + curr_time.ToString("yyyy_MM_dd_HH_mm_ss_") + trans_guid;
            // The "_db_tmp_" prefix is the filter that check_and_clear_old_cache_dirs uses for its
            // second pass.
            dir_doc_tmp = loc_incom_dir + "\\_db_tmp_" + curr_time.ToString("yyyy_MM_dd_HH_mm_ss_") + trans_guid;
            System.IO.Directory.CreateDirectory(dir_doc_outgoing);
            System.IO.Directory.CreateDirectory(dir_doc_tmp);
            
            // Cleanup runs after this run's folders are created, so they are present during the
            // pass.
            check_and_clear_old_cache_dirs(loc_incom_dir);
            if (f_conf.get_dir_outgoing_errors() != "")
            {
                // The timestamp is appended straight to the configured string, with no separator
                // added here.
                dir_doc_outgoing_errors = f_conf.get_dir_outgoing_errors() + DateTime.Now.ToString("yyyyMMdd_HHmmss");
            }
        }

    }
}
