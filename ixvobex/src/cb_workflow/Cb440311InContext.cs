/*
 * Takes incoming 311 and 440 volume files through one processing session. First add_source_arch
 * copies or unpacks each input into a per-session temp folder and appends work items to
 * source_files_list. The caller then calls unpack_tran_tmp311 or unpack_tran_tmp440 again and
 * again; each call handles the item at source_file_ind, until the method returns false. A
 * transport archive is replaced in the list by its extracted files. These go through numbered
 * phases (decryption, gzip, signature, duplicates, requisites) and are registered through
 * FnsDbFactory. A file that fails is renamed with a prefix holding its phase number and moved to
 * source_errors_list, so a later session can resume from that phase. get_next_file_to_result walks
 * the same list with its own cursor. process_file_copy_error and get_runtime_errors turn failures
 * into events and notifications, and flush_note_stat_data hands on the collected statistics.
 */
namespace cb_workflow
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using SevenZipExtractor;
    using ixvobex;
    /// <summary>
    /// основные контроллёки объекта источника ФНС (запись файл в файл, кэширование файла, запись в БД ссылок на загруженные файлы
    /// работа с обработанными xml). всё что связано с интерфейсом и/или настройками источника - в фабрике
    /// </summary>
    class Cb440311InContext
    {
        /// <summary>
        /// Sorting mode for 440 inputs, set from the constructor argument. It decides whether
        /// archives are treated as SMEV (with the 403 and 6952 variants) or as direct 440 traffic.
        /// It also picks the envelope root name, the backup folder and the acknowledgement format.
        /// </summary>
        protected EFns440OptInArchSorting in_arch_440_mode = EFns440OptInArchSorting.FNS_IN_SORT_440;
        /// <summary>
        /// Sorting mode for 311 inputs. The two SMEV values (FNS and FSR) switch add_source_arch
        /// and the unpack and acknowledgement code to zip archives with SMEV adapter envelopes.
        /// </summary>
        protected EFns311OptInArchSorting in_arch_311_mode = EFns311OptInArchSorting.FNS_IN_SORT_311;
        /// <summary>
        /// Becomes true in the constructor only for the 311 volume, and only when the SMEV FNS mode
        /// has the FNS zip mode enabled or the SMEV FSR mode has the SFR zip mode enabled. While it
        /// is true, add_source_arch does not look for the _rc_processed envelope next to a 311 SMEV
        /// archive.
        /// </summary>
        protected bool use_zip_transfer_311_smev = false;

        /// <summary>
        /// Chooses between the 311 and 440 branches throughout the class. The constructor sets it
        /// before calling init_dirs, because init_dirs builds the temp folder names from it.
        /// </summary>
        private EFnsVolumeType volume = EFnsVolumeType.FNS_VOLUME_311;
        /// <summary>
        /// Input ids that add_source_arch records when it unpacks or copies an input as a whole
        /// archive: an external archive, a 440 SMEV zip, or cancel_external_arch.
        /// get_runtime_errors groups errors by these ids. Error-named retries, 311 SMEV archives
        /// and direct 440 SMEV copies are not recorded here.
        /// </summary>
        private List<int> source_ids = new List<int>();
        /// <summary>
        /// After init_dirs this holds a per-session subfolder of prog_dir\440_out_xml, named from a
        /// timestamp and a guid. Each generated acknowledgement is built in its own guid subfolder
        /// under it.
        /// </summary>
        private string tmp_cba_out_dir = "";
        protected FnsDbFactory db_factory;
        /// <summary>
        /// source_file_ind is the cursor of the unpack methods and result_file_ind is the cursor of
        /// get_next_file_to_result. Both index source_files_list independently and start at 0.
        /// </summary>
        private int source_file_ind, result_file_ind;
        /// <summary>
        /// arch_tmp_dir is the "in" subfolder of arch_tmp_dir_out, and all work files are written
        /// under it. sess_guid is generated once per instance and tags the folder names and every
        /// statistics and warning record.
        /// </summary>
        private string arch_tmp_dir = "", arch_tmp_dir_out = "", sess_guid="";
        /// <summary>
        /// source_files_list is the work queue, which the unpack methods edit in place: an archive
        /// item is removed and its surviving extracted files are inserted at the same index.
        /// source_errors_list collects failed items, usually after their file has been renamed with
        /// the error prefix.
        /// </summary>
        private List<RCFnsTempFile> source_files_list = new List<RCFnsTempFile>(), source_errors_list = new List<RCFnsTempFile>();
        protected PsDb db_conn;
        public RCFnsConfig fns_conf;
        public RCSmev311Config smev_311_conf;

        /// <summary>
        /// These timestamps are static, so all instances share them. Each one is set when the
        /// matching emulated acknowledgement fails, and further attempts are then refused for 30
        /// minutes (10 for the 311 SMEV ones). DateTime.MinValue means no failure has been recorded
        /// yet.
        /// </summary>
        protected static DateTime last_emul_ack_fns_error = DateTime.MinValue;
        protected static DateTime last_emul_ack_sfr_error = DateTime.MinValue;
        protected static DateTime last_emul_403_ack_fns_error = DateTime.MinValue;
        protected static DateTime last_emul_6952_ack_fns_error = DateTime.MinValue;

        /// <summary>
        /// These statistics are filled while files are unpacked and are passed on by
        /// flush_note_stat_data. Extracted files keep the index of their stat_in_files entry in
        /// _arch_stat_rt_idx, which process_file_copy_error uses to reach it.
        /// </summary>
        protected List<Fns311440NoteInfoIn_Stat> stat_in_files = new List<Fns311440NoteInfoIn_Stat>();
        protected List<Fns311440NoteInfoIn_KvitStat> stat_in_cb_kvits = new List<Fns311440NoteInfoIn_KvitStat>();
        protected List<Fns311440NoteInfoIn_WarnMsg> stat_warnings = new List<Fns311440NoteInfoIn_WarnMsg>();
        /// <summary>
        /// After set_notify_list this holds only the notifications of the IN_ERR sub-type. They are
        /// the targets of the per-error messages sent by process_file_copy_error and
        /// get_runtime_errors.
        /// </summary>
        protected List<RCNotify> notifyes = new List<RCNotify>();

        /// <summary>
        /// Null means no immediate summary notification is configured. flush_note_stat_data passes
        /// notify_in_summary != null to the aggregator and sends the summary only when it is set.
        /// </summary>
        protected RCNotify notify_in_summary = null;


         //конструктор - формирование индексов и временных папок
        public Cb440311InContext(PsDb _db, string prog_dir, EFnsVolumeType _fns_vol, EFns440OptInArchSorting _in_440_sorting = EFns440OptInArchSorting.FNS_IN_SORT_440,
                  EFns311OptInArchSorting _in_311_sorting = EFns311OptInArchSorting.FNS_IN_SORT_311)
        {
            // The order matters here: volume must be set before init_dirs, which names the temp
            // folders after it and throws SystemException if they cannot be created. Both
            // configurations are read fresh from the database through RCLocalDbConfig.
            volume = _fns_vol;
            init_dirs(prog_dir);
            db_conn = _db;
            fns_conf = new RCLocalDbConfig(db_conn).get_current_fns311440_config();
            smev_311_conf = new RCLocalDbConfig(db_conn).get_current_smev_311_config(false);

            db_factory = new FnsDbFactory(db_conn, _fns_vol, EDocIOType.DOC_IN);
            in_arch_440_mode = _in_440_sorting;
            in_arch_311_mode = _in_311_sorting;

            // Example: a 311 instance built with FNS_IN_SORT_311_SMEV_FSR, whose SMEV config has
            // get_sfr_zip_mode true, gets use_zip_transfer_311_smev = true. The same mode with
            // get_sfr_zip_mode false keeps it false, and so does any 440 instance.
            if( volume == EFnsVolumeType.FNS_VOLUME_311 && _in_311_sorting != EFns311OptInArchSorting.FNS_IN_SORT_311 )
            {
                if (_in_311_sorting == EFns311OptInArchSorting.FNS_IN_SORT_311_SMEV_FNS && smev_311_conf.get_fns_zip_mode ||
                    _in_311_sorting == EFns311OptInArchSorting.FNS_IN_SORT_311_SMEV_FSR && smev_311_conf.get_sfr_zip_mode)
                    use_zip_transfer_311_smev = true;
            }
        }


        public static void generate_smev_in_cba_files()
        {
        }

        /// <summary>
        /// Reads max_file_copy_try from the FNS configuration loaded in the constructor, so
        /// fns_conf must not be null when this is called.
        /// </summary>
        public int get_file_copy_tr_count()
        {
            return this.fns_conf.max_file_copy_try;
        }

        /// <summary>
        /// Both prefixes are 7 characters long. An error file name is this prefix, then one phase
        /// digit, then a 36-character Guid, then the original name, so the original name starts at
        /// index 44. Any other volume gets an empty prefix.
        /// </summary>
        public static string err_prefix(EFnsVolumeType _vol)
        {
            if (_vol == EFnsVolumeType.FNS_VOLUME_440)
                return "_440in_";
            else if (_vol == EFnsVolumeType.FNS_VOLUME_311)
                return "_311in_";
            else
                return "";
        }

        /// <summary>
        /// Recognises names written by the error branches of the unpack methods. Example:
        /// "_440in_6" + 36-character guid + "doc.xml" starts with the prefix, is longer than 44
        /// characters, and index 7 holds '6', so the method returns true with err_phaze = 6. A
        /// plain name returns false, with err_phaze left at -1 unless the parse has run.
        /// </summary>
        private static bool check_is_file_error_fns(string in_file, out int err_phaze, EFnsVolumeType _vol)
        {
            err_phaze = -1;
            in_file = Path.GetFileName(in_file);
            return in_file.IndexOf(err_prefix(_vol)) == 0 && in_file.Length > 44 && int.TryParse(in_file.Substring(7, 1), out err_phaze);
        }

        /// <summary>
        /// Strips the 44-character error prefix and keeps the directory. Example: "C:\in\_440in_3"
        /// + guid + "afn_x.zip" becomes "C:\in\afn_x.zip". Names that match no prefix, or whose
        /// dashes are not where a guid puts them, are returned unchanged.
        /// </summary>
        public static string get_original_fns_full_filename(string in_file)
        {
            bool modified = false;
            string pth = Path.GetDirectoryName(in_file);
            string short_ = Path.GetFileName(in_file);

            //_dox_0363-dra003091-20151126
            if (short_.IndexOf(Cb550Context.err_prefix(EDocIOType.DOC_IN)) == 0 || short_.IndexOf(Cb550Context.err_prefix(EDocIOType.DOC_OUT)) == 0)
            {
                // Cb550Context prefixes (incoming and outgoing) are accepted with the same
                // dash-position check as the volume prefixes below.
                if (short_.Length > 44 && short_[16] == '-' && short_[21] == '-' && short_[26] == '-' && short_[31] == '-')
                {
                    modified = true;
                    short_ = short_.Substring(44);
                }
            }
            //_440in_N-2164567-20150700-2001072-20150701
            else if (short_.IndexOf(err_prefix(EFnsVolumeType.FNS_VOLUME_440)) == 0 && short_.Length > 44)
            {
                // Dashes at 16, 21, 26 and 31 are the guid's own dashes (at 8, 13, 18 and 23)
                // shifted by the 7-character prefix and the 1-character phase digit.
                if (short_[16] == '-' && short_[21] == '-' && short_[26] == '-' && short_[31] == '-')
                {
                    modified = true;
                    short_ = short_.Substring(44);
                }
            }
            else if (short_.IndexOf(err_prefix(EFnsVolumeType.FNS_VOLUME_311)) == 0 && short_.Length > 44)
            {
                if (short_[16] == '-' && short_[21] == '-' && short_[26] == '-' && short_[31] == '-')
                {
                    modified = true;
                    short_ = short_.Substring(44);
                }
            }
            if (modified)
                return Path.Combine(pth, short_);
            return in_file;
        }


        //обработка архивов - если архив обработан корректно - перемещение в папку хранения принятых файлов, иначе- сохранение для реализации общей логики регистрации с ошибками
        protected string backup_and_move_in_arch_files(string full_arch_path)
        {
            // Chooses the backup folder template. 311 SMEV FNS and FSR archives use the paths from
            // the SMEV 311 config; everything else uses the FNS config path for this volume and
            // 440 mode.
            string source_dest_dir = "";

            if ((smev_311_conf != null) && (volume == EFnsVolumeType.FNS_VOLUME_311) && (in_arch_311_mode == EFns311OptInArchSorting.FNS_IN_SORT_311_SMEV_FNS))
                source_dest_dir = smev_311_conf.get_arch_in_backup_fns_path;
            else if ((smev_311_conf != null) && (volume == EFnsVolumeType.FNS_VOLUME_311) && (in_arch_311_mode == EFns311OptInArchSorting.FNS_IN_SORT_311_SMEV_FSR))
                source_dest_dir = smev_311_conf.get_arch_in_backup_sfr_path;
            else if (fns_conf != null)
                source_dest_dir = fns_conf.get_backup_arch_in_path(volume, in_arch_440_mode);

            // With no template configured the archive is deleted and an empty path is returned, so
            // callers store "" as the transport's reserve path.
            if (source_dest_dir != "")
            {
                string simple_name = Path.GetFileName(full_arch_path);
                string f_name = Path.GetFileNameWithoutExtension(full_arch_path).ToUpper();
                // The template is filled from an RCRuntimeStore. That store carries the file name
                // and a date that db_factory parses from the upper-cased name without extension,
                // so date placeholders in the template follow the archive name.
                DateTime arch_date = db_factory.get_date_from_tran_arch_fname(f_name);
                RCRuntimeStore rts = new RCRuntimeStore(simple_name, "", "", arch_date, f_name);
                string tmp_d_name = file_utils.get_directory_name(RCStrProcessor.fill_res_value_mini_n_x(source_dest_dir, rts));
                // If the resulting folder does not exist, only a warning is logged and "" is
                // returned. In that case the archive stays in the temp folder and is not deleted.
                if (!Directory.Exists(tmp_d_name))
                {
                    new REvent(ELogLevel.UA_LOG_WARN, ELogType.UA_LOGT_SYSTEM, "Ошибка создания директории:" + tmp_d_name, "").log();
                    return "";
                }
                string dest_fname = Path.Combine(tmp_d_name, simple_name);
                try
                {
                    // A file of the same name already in the backup folder is deleted first,
                    // because the two-argument File.Move fails when the destination exists.
                    if (File.Exists(dest_fname))
                        File.Delete(dest_fname);
                    File.Move(full_arch_path, dest_fname);
                }
                catch (Exception ex)
                {
                    new REvent(ex).log();
                }
                // The folder is returned even when the move threw and was only logged. Callers
                // such as create_out_cba_ack therefore get a reserve path whether or not the
                // archive reached it.
                return Path.GetDirectoryName(dest_fname);
				
            }
            else
                File.Delete(full_arch_path);
            return "";

        }

        protected string backup_in_uv_kvits(string full_uv_kvit_path, FnsDocRequistes kvit_reqs)
        {
            // Unlike backup_and_move_in_arch_files, this copies with overwrite and leaves the
            // source in place. The file is still needed afterwards for registration and result
            // copying.
            string source_dest_dir = "";

            if (fns_conf != null)
                source_dest_dir = fns_conf.get_backup_arch_kvits_path(volume, in_arch_440_mode);

            if (source_dest_dir != "")
            {
                string simple_name = Path.GetFileName(full_uv_kvit_path);
                // The folder template is filled from the root document name and date of the parsed
                // requisites, so kvit_reqs must already have gone through read_file_specs.
                RCRuntimeStore rts = new RCRuntimeStore(simple_name, kvit_reqs.root_doc_name, "", kvit_reqs.root_doc_date, kvit_reqs.root_doc_name);
                string tmp_d_name = file_utils.get_directory_name(RCStrProcessor.fill_res_value_mini_n_x(source_dest_dir, rts));
                if (!Directory.Exists(tmp_d_name))
                {
                    new REvent(ELogLevel.UA_LOG_WARN, ELogType.UA_LOGT_SYSTEM, "Ошибка создания директории:" + tmp_d_name, "").log();
                    return "";
                }
                string dest_fname = Path.Combine(tmp_d_name, simple_name);
                try
                {
                    File.Copy(full_uv_kvit_path, dest_fname, true);
                }
                catch (Exception ex)
                {
                    new REvent(ex).log();
                }
                return Path.GetDirectoryName(dest_fname);
            }
            return "";
        }

        public void clear_tmp_files()
        {
            // Deleting arch_tmp_dir_out recursively also removes the "in" work folder and every
            // file of this session. A failure is only logged as a warning.
            try
            {
                Directory.Delete(arch_tmp_dir_out, true);
            }
            catch (Exception ex)
            {
                new REvent(ELogLevel.UA_LOG_WARN, ELogType.UA_LOGT_SYSTEM, "Ошибка:" + ex.Message, "").log();
            }
            string info;
            // The parent of tmp_cba_out_dir is the shared 440_out_xml folder. Its subfolders from
            // earlier sessions are passed to clear_subfolder_older with the value 20, and any text
            // returned in info is logged as a warning.
            file_utils.clear_subfolder_older(Path.GetDirectoryName(tmp_cba_out_dir) + "\\", 20, "", out info);
            if (info != "")
                new REvent(ELogLevel.UA_LOG_WARN, ELogType.UA_LOGT_SYSTEM, "Ошибка очистки временной папки для 440-п", info);
        }
        #region dirs

        protected void init_dirs(string prog_dir)
        {
            // The work folder is prog_dir\tmp_440in_<guid>\in or prog_dir\tmp_311in_<guid>\in. A
            // fresh guid per instance keeps concurrent or earlier sessions apart.
            sess_guid = base_utils.create_file_guid();
            if (volume == EFnsVolumeType.FNS_VOLUME_440)
            {
                this.arch_tmp_dir = prog_dir + "\\tmp_440in_" + sess_guid + "\\in";
                this.arch_tmp_dir_out = prog_dir + "\\tmp_440in_" + sess_guid;
            }
            if (volume == EFnsVolumeType.FNS_VOLUME_311)
            {
                this.arch_tmp_dir = prog_dir + "\\tmp_311in_" + sess_guid + "\\in";
                this.arch_tmp_dir_out = prog_dir + "\\tmp_311in_" + sess_guid;
            }
            // The acknowledgement folder 440_out_xml is used for both volumes. Each session adds a
            // "yyyy_MM_dd_HH_mm_ss_" timestamp plus a guid, so sessions never share a folder.
            this.tmp_cba_out_dir = prog_dir + "\\440_out_xml";
            if (!Directory.Exists(this.tmp_cba_out_dir))
                Directory.CreateDirectory(tmp_cba_out_dir);
            this.tmp_cba_out_dir = tmp_cba_out_dir + "\\" + System.DateTime.Now.ToString("yyyy_MM_dd_HH_mm_ss_") + base_utils.create_file_guid();
            Directory.CreateDirectory(tmp_cba_out_dir);

            // A leftover folder with the same name is wiped before it is recreated, so the session
            // starts with an empty work area.
            if (Directory.Exists(arch_tmp_dir_out))
                Directory.Delete(arch_tmp_dir_out, true);
            Directory.CreateDirectory(arch_tmp_dir_out);
            // Each creation is checked again right away, so a folder that cannot be created stops
            // the constructor with an exception.
            if (!Directory.Exists(arch_tmp_dir_out))
                throw new SystemException("Не удалось инициализировать временную папку \"" + this.arch_tmp_dir + "\"");
            Directory.CreateDirectory(arch_tmp_dir);
            if (!Directory.Exists(this.arch_tmp_dir))
                throw new SystemException("Не удалось инициализировать временную папку \"" + arch_tmp_dir_out + "\"");
        }

        //путь извлекаемого из архива файла должен оставаться внутри временной папки
        private void check_path_in_tmp_dir(string full_path)
        {
            // The trailing separator makes the prefix test match folder boundaries, so a sibling
            // folder whose name only starts the same (for example "in2") does not pass.
            string base_dir = Path.GetFullPath(arch_tmp_dir).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            if (!Path.GetFullPath(full_path).StartsWith(base_dir, StringComparison.OrdinalIgnoreCase))
                throw new System.Exception("Недопустимое имя файла в архиве: " + Path.GetFileName(full_path));
        }

        #endregion

        /// <summary>
        /// Builds an emulated SMEV Response for an incoming 4.0.3 envelope (tuple.source). The
        /// Response is written to the ENS 403 adapter output folder, and the incoming file is
        /// copied to tuple.dest. It returns true on success. It returns false with an empty
        /// info_msg while throttled, and false with an error text on failure.
        /// </summary>
        public bool create_out_cba_ack_emul_403(RCFileTuple tuple, out string info_msg)
        {
            string full_in_path = tuple.source;
            string full_out_path = tuple.dest;
            string msg_type = ""; //type of processed file
            info_msg = "";
            string recv_system = "";
            string full_target_fname = "";
            try
            {
                string cba_xml_client_id = "";
                string cba_xml_message_id =  "";
                string cba_root_name = "";
                // Throttle: for 30 minutes after the last failure the method gives up at once.
                // This keeps one broken setting from producing a new error for every file.
                if (last_emul_403_ack_fns_error != DateTime.MinValue && last_emul_403_ack_fns_error.AddMinutes(30.0f) > DateTime.Now)//чтоб не зафлудить
                {
                    info_msg = "";
                    return false;
                }
                cba_root_name = "DOCVZKRORGRequest";
                recv_system = "ФНС";
                msg_type = "ЕНС 4.0.3 Передача транспортных контейнеров, содержащих документы, направляемые ФНС, в кредитные организации";

                // The client id and message id are read from the incoming envelope under the
                // DOCVZKRORGRequest root. They are then fed into the Response.
                SmevCbaFactory.extract_zapr_client_id_from_in_cba_xml(full_in_path, out cba_xml_client_id, out cba_xml_message_id, cba_root_name);
                string tmp_dir = tmp_cba_out_dir + "\\" + base_utils.create_file_guid() + "\\";
                Directory.CreateDirectory(tmp_dir);

                string tmp_guid = System.Guid.NewGuid().ToString();
                // The Response file is named after the incoming file, for example "msg.xml" gives
                // "ack_msg.xml", and is built in its own guid subfolder of tmp_cba_out_dir.
                string fns_ack_full_fname = tmp_dir + "ack_" + Path.GetFileNameWithoutExtension(full_in_path) + ".xml";
                SmevCbaFactory.create_ack_msg_out_403(cba_xml_message_id, tmp_guid, cba_xml_client_id, fns_ack_full_fname, fns_conf.smev_ens403_sys_id, "", "");
                string fns_ack_short_fname = Path.GetFileName(fns_ack_full_fname);
                string target_dir = fns_conf.smev_ens403_cba_out_xml;
                if (target_dir == "")
                    throw new System.SystemException("Папка адаптера-СМЭВ для отправляемых сообщений - не задана в настройках!");
                full_target_fname = Path.Combine(target_dir, fns_ack_short_fname);
                //копирование конверта ответа в папку адаптера
                if (!Directory.Exists(Path.GetDirectoryName(full_target_fname)))
                {
                    // The path is cleared before throwing so that the catch block does not try to
                    // delete a file in a folder that is not there.
                    full_target_fname = "";
                    throw new System.SystemException("Папка адаптера-СМЭВ для отправляемых сообщений - не доступна!");
                }
                // The Response is placed in the adapter folder first. The incoming file is then
                // copied without overwrite, so an existing tuple.dest throws, and the catch
                // deletes the Response already placed, leaving no Response without its copied
                // source.
                File.Copy(fns_ack_full_fname, full_target_fname, true);
                File.Copy(full_in_path, full_out_path);
                info_msg = "Сформировано эмуляционное подтверждение Response (" + recv_system + ") для отправки через СМЭВ-адаптер\r\n" +
                    "по виду сведений \"" + msg_type + "\"." + "\r\nПуть к файлу конверта сообщения в папке адаптера - " + full_target_fname + "\r\nДанный файл также находится в папке локального кэша - " + fns_ack_full_fname;

            }
            catch (Exception ex)
            {
                // Records the failure time that starts the 30-minute throttle checked above.
                last_emul_403_ack_fns_error = DateTime.Now;
                if (full_target_fname != "")
                {
                    File.Delete(full_target_fname);
                }
                info_msg = "Ошибка формирования эмуляционного ответа(Response) на эмуляционный запрос по принятию архива(" + recv_system + "): " + ex.Message;

                return false;
            }
            return true;
        }

        /// <summary>
        /// Same flow as the 4.0.3 method, but it uses create_ack_msg_out with smev_sys_id and
        /// smev_cba_out_xml. It reads and sets last_emul_403_ack_fns_error, so a failure in either
        /// method pauses both.
        /// </summary>
        public bool create_out_cba_ack_emul_402(RCFileTuple tuple, out string info_msg)
        {
            string full_in_path = tuple.source;
            string full_out_path = tuple.dest;
            string msg_type = ""; //type of processed file
            info_msg = "";
            string recv_system = "";
            string full_target_fname = "";
            try
            {
                string cba_xml_client_id = "";
                string cba_xml_message_id = "";
                string cba_root_name = "";
                if (last_emul_403_ack_fns_error != DateTime.MinValue && last_emul_403_ack_fns_error.AddMinutes(30.0f) > DateTime.Now)//чтоб не зафлудить
                {
                    info_msg = "";
                    return false;
                }
                cba_root_name = "DOCVZKRORGRequest";
                recv_system = "ФНС";
                msg_type = "ЕНС 4.0.2 Передача транспортных контейнеров, содержащих документы, направляемые ФНС, в кредитные организации";

                SmevCbaFactory.extract_zapr_client_id_from_in_cba_xml(full_in_path, out cba_xml_client_id, out cba_xml_message_id, cba_root_name);
                string tmp_dir = tmp_cba_out_dir + "\\" + base_utils.create_file_guid() + "\\";
                Directory.CreateDirectory(tmp_dir);

                string tmp_guid = System.Guid.NewGuid().ToString();
                string fns_ack_full_fname = tmp_dir + "ack_" + Path.GetFileNameWithoutExtension(full_in_path) + ".xml";
                SmevCbaFactory.create_ack_msg_out(cba_xml_message_id, tmp_guid, cba_xml_client_id, fns_ack_full_fname, fns_conf.smev_sys_id);
                string fns_ack_short_fname = Path.GetFileName(fns_ack_full_fname);
                string target_dir = fns_conf.smev_cba_out_xml;
                if (target_dir == "")
                    throw new System.SystemException("Папка адаптера-СМЭВ для отправляемых сообщений - не задана в настройках!");
                full_target_fname = Path.Combine(target_dir, fns_ack_short_fname);
                //копирование конверта ответа в папку адаптера
                if (!Directory.Exists(Path.GetDirectoryName(full_target_fname)))
                {
                    full_target_fname = "";
                    throw new System.SystemException("Папка адаптера-СМЭВ для отправляемых сообщений - не доступна!");
                }
                File.Copy(fns_ack_full_fname, full_target_fname, true);
                File.Copy(full_in_path, full_out_path);
                info_msg = "Сформировано эмуляционное подтверждение Response (" + recv_system + ") для отправки через СМЭВ-адаптер\r\n" +
                    "по виду сведений \"" + msg_type + "\"." + "\r\nПуть к файлу конверта сообщения в папке адаптера - " + full_target_fname + "\r\nДанный файл также находится в папке локального кэша - " + fns_ack_full_fname;

            }
            catch (Exception ex)
            {
                last_emul_403_ack_fns_error = DateTime.Now;
                if (full_target_fname != "")
                {
                    File.Delete(full_target_fname);
                }
                info_msg = "Ошибка формирования эмуляционного ответа(Response) на эмуляционный запрос по принятию архива(" + recv_system + "): " + ex.Message;

                return false;
            }
            return true;
        }

        /// <summary>
        /// Same flow for the 6952 type: the envelope root is DOCFNS440PRequest, and the 6952 system
        /// id and output folder are used. It has its own throttle timestamp.
        /// </summary>
        public bool create_out_cba_ack_emul_6952(RCFileTuple tuple, out string info_msg)
        {
            string full_in_path = tuple.source;
            string full_out_path = tuple.dest;
            string msg_type = ""; //type of processed file
            info_msg = "";
            string recv_system = "";
            string full_target_fname = "";
            try
            {
                string cba_xml_client_id = "";
                string cba_xml_message_id = "";
                string cba_root_name = "";
                if (last_emul_6952_ack_fns_error != DateTime.MinValue && last_emul_6952_ack_fns_error.AddMinutes(30.0f) > DateTime.Now)//чтоб не зафлудить
                {
                    info_msg = "";
                    return false;
                }
                cba_root_name = "DOCFNS440PRequest";
                recv_system = "ФНС";
                msg_type = "ФНС 6952-у контрольные мероприятия";

                SmevCbaFactory.extract_zapr_client_id_from_in_cba_xml(full_in_path, out cba_xml_client_id, out cba_xml_message_id, cba_root_name);
                string tmp_dir = tmp_cba_out_dir + "\\" + base_utils.create_file_guid() + "\\";
                Directory.CreateDirectory(tmp_dir);

                string tmp_guid = System.Guid.NewGuid().ToString();
                string fns_ack_full_fname = tmp_dir + "ack_" + Path.GetFileNameWithoutExtension(full_in_path) + ".xml";
                SmevCbaFactory.create_ack_msg_out_6952(cba_xml_message_id, tmp_guid, cba_xml_client_id, fns_ack_full_fname, fns_conf.get_smev_6952_sys_id, "", "");
                string fns_ack_short_fname = Path.GetFileName(fns_ack_full_fname);
                string target_dir = fns_conf.get_smev_6952_cba_out_xml;
                if (target_dir == "")
                    throw new System.SystemException("Папка адаптера-СМЭВ для отправляемых сообщений - не задана в настройках!");
                full_target_fname = Path.Combine(target_dir, fns_ack_short_fname);
                //копирование конверта ответа в папку адаптера
                if (!Directory.Exists(Path.GetDirectoryName(full_target_fname)))
                {
                    full_target_fname = "";
                    throw new System.SystemException("Папка адаптера-СМЭВ для отправляемых сообщений - не доступна!");
                }
                File.Copy(fns_ack_full_fname, full_target_fname, true);
                File.Copy(full_in_path, full_out_path);
                info_msg = "Сформировано эмуляционное подтверждение Response (" + recv_system + ") для отправки через СМЭВ-адаптер\r\n" +
                    "по виду сведений \"" + msg_type + "\"." + "\r\nПуть к файлу конверта сообщения в папке адаптера - " + full_target_fname + "\r\nДанный файл также находится в папке локального кэша - " + fns_ack_full_fname;

            }
            catch (Exception ex)
            {
                last_emul_6952_ack_fns_error = DateTime.Now;
                if (full_target_fname != "")
                {
                    File.Delete(full_target_fname);
                }
                info_msg = "Ошибка формирования эмуляционного ответа(Response) на эмуляционный запрос по принятию архива(" + recv_system + "): " + ex.Message;

                return false;
            }
            return true;
        }


        //формирвание эмуляционных сообщений Response в адаптер СМЭВ
        public bool create_out_cba_ack_emul(RCFileTuple f_tuple, out string info_msg)
        {
            // Emulated Response for 311 SMEV envelopes. The root name, receiving system, system id
            // and adapter folder are all chosen from in_arch_311_mode (FNS or FSR), and each mode
            // has its own 10-minute throttle.
            string full_in_path = f_tuple.source;
            string full_out_path = f_tuple.dest;
            string msg_type = ""; //type of processed file
            info_msg = "";
            string recv_system = "";
            string full_target_fname = "";
            try
            {
                string cba_xml_client_id = "";
                string cba_xml_message_id = "";
                string cba_root_name = "";
                // The FNS and FSR modes are checked separately, so a recent FNS failure does not
                // block FSR envelopes, and the reverse holds too.
                if (in_arch_311_mode == EFns311OptInArchSorting.FNS_IN_SORT_311_SMEV_FNS)
                {
                    if (last_emul_ack_fns_error != DateTime.MinValue && last_emul_ack_fns_error.AddMinutes(10.0f) > DateTime.Now)//чтоб не зафлудить
                    {
                        info_msg = "";
                        return false;
                    }
                    cba_root_name = "tns:REZSCH86Request";
                    recv_system = "ФНС";
                    msg_type = "Направление банкам, оператору платформы цифрового рубля результатов обработки ФНС России сведений, представленных в соответствии с пунктом 1.1 статьи 86 НК РФ";
                }
                if (in_arch_311_mode == EFns311OptInArchSorting.FNS_IN_SORT_311_SMEV_FSR)
                {
                    if (last_emul_ack_sfr_error != DateTime.MinValue && last_emul_ack_sfr_error.AddMinutes(10.0f) > DateTime.Now)//чтоб не зафлудить
                    {
                        info_msg = "";
                        return false;
                    }
                    cba_root_name = "Request";
                    recv_system = "СФР";
                    msg_type = "Информация об обработке сведений об открытии/закрытии счетов";
                }
                // If the mode is neither SMEV value, the root name and target folder stay empty.
                // The method then fails with the "not set in settings" exception, and neither
                // throttle timestamp is updated.
                SmevCbaFactory.extract_zapr_client_id_from_in_cba_xml(full_in_path, out cba_xml_client_id, out cba_xml_message_id, cba_root_name);
                string tmp_dir = tmp_cba_out_dir + "\\" + base_utils.create_file_guid() + "\\";
                Directory.CreateDirectory(tmp_dir);

                string tmp_guid = System.Guid.NewGuid().ToString();
                string fns_ack_full_fname = tmp_dir + "ack_" + Path.GetFileNameWithoutExtension(full_in_path) + ".xml";
                string sys_id = "";

                if (in_arch_311_mode == EFns311OptInArchSorting.FNS_IN_SORT_311_SMEV_FNS)
                {
                    sys_id = smev_311_conf.get_fns_sys_id;
                }
                if (in_arch_311_mode == EFns311OptInArchSorting.FNS_IN_SORT_311_SMEV_FSR)
                {
                    sys_id = smev_311_conf.get_sfr_sys_id;
                }
                
                 SmevCbaFactory.create_fns311_smev_Response(in_arch_311_mode, cba_xml_message_id, tmp_guid, cba_xml_client_id, fns_ack_full_fname, sys_id);

                string fns_ack_short_fname = Path.GetFileName(fns_ack_full_fname);

                string target_dir = "";

                if (in_arch_311_mode == EFns311OptInArchSorting.FNS_IN_SORT_311_SMEV_FNS)
                {
                    target_dir = smev_311_conf.get_fns_cba_out_xml;
                }
                if (in_arch_311_mode == EFns311OptInArchSorting.FNS_IN_SORT_311_SMEV_FSR)
                {
                    target_dir = smev_311_conf.get_sfr_cba_out_xml;
                }

                if (target_dir == "")
                    throw new System.SystemException("Папка адаптера-СМЭВ для отправляемых сообщений - не задана в настройках!");
                full_target_fname = Path.Combine(target_dir, fns_ack_short_fname);
                //копирование конверта ответа в папку адаптера
                if (!Directory.Exists(Path.GetDirectoryName(full_target_fname)))
                {
                    full_target_fname = "";
                    throw new System.SystemException("Папка адаптера-СМЭВ для отправляемых сообщений - не доступна!");
                }
                File.Copy(fns_ack_full_fname, full_target_fname, true);
                File.Copy(full_in_path, full_out_path);
                info_msg = "Сформировано эмуляционное подтверждение Response (" + recv_system + ") для отправки через СМЭВ-адаптер\r\n" +
                    "по виду сведений \"" + msg_type + "\"." + "\r\nПуть к файлу конверта сообщения в папке адаптера - " + full_target_fname + "\r\nДанный файл также находится в папке локального кэша - " + fns_ack_full_fname;

            }
            catch (Exception ex)
            {
                // Only the throttle of the active mode is stamped, matching the separate checks at
                // the start of the method.
                if (in_arch_311_mode == EFns311OptInArchSorting.FNS_IN_SORT_311_SMEV_FNS)
                {
                    last_emul_ack_fns_error = DateTime.Now;
                }
                if (in_arch_311_mode == EFns311OptInArchSorting.FNS_IN_SORT_311_SMEV_FSR)
                {
                    last_emul_ack_sfr_error = DateTime.Now;
                }

                if (full_target_fname != "")
                {
                    File.Delete(full_target_fname);
                }
                info_msg = "Ошибка формирования эмуляционного ответа(Response) на эмуляционный запрос по принятию архива(" + recv_system + "): " + ex.Message;

                return false;
            }
            return true;
        }

        public void create_out_cba_ack(FnsTranRequisites tran_req)
        {
            // Builds the real acknowledgement for a transport archive that has been accepted. The
            // file is generated in a fresh temp subfolder. It is then copied to the reserve folder
            // when one is known, and to the SMEV adapter output folder for the current mode.
            string tmp_dir = tmp_cba_out_dir + "\\" + base_utils.create_file_guid() + "\\";
            Directory.CreateDirectory(tmp_dir);
            // An empty name would produce "ack_.xml" and could collide between archives, so it is
            // rejected before anything is generated.
            if (tran_req.short_f_name_woe == "")
                throw new System.SystemException("Пустое имя конверта для адаптера-СМЭВ!");
            string tmp_guid = System.Guid.NewGuid().ToString();
            string fns_ack_full_fname = tmp_dir + "ack_" + tran_req.short_f_name_woe + ".xml";

            // Generation runs outside the try block below, so exceptions from SmevCbaFactory reach
            // the caller instead of being turned into warnings.
            if (volume == EFnsVolumeType.FNS_VOLUME_440)
            {
                if (in_arch_440_mode == EFns440OptInArchSorting.FNS_IN_SORT_SMEV_403)
                    SmevCbaFactory.create_ack_msg_out_403(tran_req.smev_client_id, tmp_guid, tran_req.smev_zapros_id, fns_ack_full_fname, fns_conf.smev_ens403_sys_id, "", "");	
                else if(in_arch_440_mode == EFns440OptInArchSorting.FNS_IN_SORT_SMEV_6952)
                    SmevCbaFactory.create_ack_msg_out_6952(tran_req.smev_client_id, tmp_guid, tran_req.smev_zapros_id, fns_ack_full_fname, fns_conf.get_smev_6952_sys_id, "", "");
                if (in_arch_440_mode == EFns440OptInArchSorting.FNS_IN_SORT_SMEV)
                   SmevCbaFactory.create_ack_msg_out(tran_req.smev_client_id, tmp_guid, tran_req.smev_zapros_id, fns_ack_full_fname, fns_conf.smev_sys_id);
            }

            if (volume == EFnsVolumeType.FNS_VOLUME_311)
            {
                if (in_arch_311_mode == EFns311OptInArchSorting.FNS_IN_SORT_311_SMEV_FNS ||
                    in_arch_311_mode == EFns311OptInArchSorting.FNS_IN_SORT_311_SMEV_FSR)
                {
                    string sys_id = "";
                    if (in_arch_311_mode == EFns311OptInArchSorting.FNS_IN_SORT_311_SMEV_FNS)
                    {
                        sys_id = smev_311_conf.get_fns_sys_id;
                    }
                    if (in_arch_311_mode == EFns311OptInArchSorting.FNS_IN_SORT_311_SMEV_FSR)
                    {
                        sys_id = smev_311_conf.get_sfr_sys_id;
                    }
                    SmevCbaFactory.create_fns311_smev_Response(in_arch_311_mode, tran_req.smev_client_id, tmp_guid, tran_req.smev_zapros_id,
                        fns_ack_full_fname, sys_id);
                }
            }

            string fns_ack_short_fname = Path.GetFileName(fns_ack_full_fname);
            try
            {
                // full_reserv_path is the folder returned by backup_and_move_in_arch_files. The
                // acknowledgement is stored next to the backed-up archive, and 3 is passed as the
                // copy-attempt argument.
                if (tran_req.full_reserv_path != "")
                    file_utils.safe_copy_file(fns_ack_full_fname, Path.Combine(tran_req.full_reserv_path, fns_ack_short_fname), 3);
                //копирование конверта ответа в папку адаптера
                string full_target_fname = "";
                // Only the two 311 SMEV modes copy to an adapter folder. Other 311 modes skip this
                // block without raising an error.
                if (volume == EFnsVolumeType.FNS_VOLUME_311)
                {
                    if (in_arch_311_mode == EFns311OptInArchSorting.FNS_IN_SORT_311_SMEV_FNS ||
                            in_arch_311_mode == EFns311OptInArchSorting.FNS_IN_SORT_311_SMEV_FSR)
                    {
                        string target_dir = "";
                        if (in_arch_311_mode == EFns311OptInArchSorting.FNS_IN_SORT_311_SMEV_FNS)
                        {
                            target_dir = smev_311_conf.get_fns_cba_out_xml;
                        }
                        if (in_arch_311_mode == EFns311OptInArchSorting.FNS_IN_SORT_311_SMEV_FSR)
                        {
                            target_dir = smev_311_conf.get_sfr_cba_out_xml;
                        }
                        if (target_dir == "") throw new System.SystemException("Папка адаптера-СМЭВ для отправляемых сообщений - не задана в настройках!");
                        full_target_fname = Path.Combine(target_dir, fns_ack_short_fname);
                        if (!Directory.Exists(Path.GetDirectoryName(full_target_fname)))
                            throw new System.SystemException("Папка адаптера-СМЭВ для отправляемых сообщений - не доступна!");
                        File.Copy(fns_ack_full_fname, full_target_fname, true);
                        new REvent(ELogLevel.UA_LOG_INFO, ELogType.UA_LOGT_SYSTEM,
                            "На принятый архив " + tran_req.short_f_name + " сформировано подтверждение для отправки через СМЭВ-адаптер", "На принятый архив " + tran_req.short_f_name + " сформировано подтверждение для отправки через СМЭВ-адаптер:\r\n" +
                                full_target_fname + "\r\nДанный файл также находится в папке локального кэша:\r\n" + fns_ack_full_fname).log();

                    }
                }

                // For 440 the folder follows the mode. Under FNS_IN_SORT_440 target_dir stays
                // empty and the "not set" exception is raised and handled by the catch below.
                if (volume == EFnsVolumeType.FNS_VOLUME_440)
                {
                    string target_dir = "";
                    if (in_arch_440_mode == EFns440OptInArchSorting.FNS_IN_SORT_SMEV)
                        target_dir = fns_conf.smev_cba_out_xml;
                    else if (in_arch_440_mode == EFns440OptInArchSorting.FNS_IN_SORT_SMEV_403)
                        target_dir = fns_conf.smev_ens403_cba_out_xml;
                    else if (in_arch_440_mode == EFns440OptInArchSorting.FNS_IN_SORT_SMEV_6952)
                        target_dir = fns_conf.get_smev_6952_cba_out_xml;

                    if (target_dir == "")
                        throw new System.SystemException("Папка адаптера-СМЭВ для отправляемых сообщений - не задана в настройках!");
                    full_target_fname = Path.Combine(target_dir, fns_ack_short_fname);
                    if (!Directory.Exists(Path.GetDirectoryName(full_target_fname)))
                        throw new System.SystemException("Папка адаптера-СМЭВ для отправляемых сообщений - не доступна!");
                    File.Copy(fns_ack_full_fname, full_target_fname, true);
                    new REvent(ELogLevel.UA_LOG_INFO, ELogType.UA_LOGT_SYSTEM,
                        "На принятый архив " + tran_req.short_f_name + " сформировано подтверждение для отправки через СМЭВ-адаптер", "На принятый архив " + tran_req.short_f_name + " сформировано подтверждение для отправки через СМЭВ-адаптер:\r\n" +
                            full_target_fname + "\r\nДанный файл также находится в папке локального кэша:\r\n" + fns_ack_full_fname).log();
                }
            }
            catch (SystemException sex)
            {
                // A failure here does not stop intake. It is logged twice (raw exception and
                // explained error), with instructions to copy the file from the local cache, and
                // is recorded as a session warning.
                new REvent(sex).log();
                string tmp_msg = "Подтверждение отправки (для адаптера-СМЭВ) - не сформировано!\r\nПри формировании ответа по СМЭВ по принятому архиву " +
                                tran_req.short_f_name + " - возникла ошибка: " + sex.Message + "\r\n\r\n" +
                                "Файл конверта подтверждения для адаптера СМЭВ мог быть не скопирован в папку для отправки адаптером." +
                                "\r\nЧтобы исправить это - скопируйте файл конверта ответа:\r\n" + fns_ack_full_fname +
                                "\r\nв папку отправки сообщений адаптера!";


                new REvent(ELogLevel.UA_LOG_ERROR, ELogType.UA_LOGT_SYSTEM, "Подтверждение отправки (для адаптера-СМЭВ) по " + tran_req.short_f_name_woe + " - не сформировано!", tmp_msg).log();

                Fns311440NoteInfoIn_WarnMsg s = new Fns311440NoteInfoIn_WarnMsg(tmp_msg, "", sess_guid);
                stat_warnings.Add(s);
                // The warning count goes to every statistics entry whose transport name without
                // extension matches, ignoring case. Example: tr_f_name "AFN_1.zip" matches
                // short_f_name_woe "afn_1".
                for (int z = 0; z < stat_in_files.Count; z++)
                    if (Path.GetFileNameWithoutExtension(stat_in_files[z].tr_f_name.ToLower()) == tran_req.short_f_name_woe.ToLower())
                    {
                        stat_in_files[z].warn_count++;
                    }
            }
        }//create_out_cba_ack
        #region add_in_files_to_unpack

        /// <summary>
        /// Rebuilds notifyes from scratch and keeps only the error notifications of the current
        /// volume. The summary notification is picked up only when its stat_delay_min is 0; a later
        /// match replaces an earlier one, and an earlier value is not cleared.
        /// </summary>
        public void set_notify_list(List<RCNotify> not_list)
        {
            this.notifyes = new List<RCNotify>();
            for (int g = 0; g < not_list.Count; g++)
            {
                if (volume == EFnsVolumeType.FNS_VOLUME_440)
                {
                    // The cast with 'as' is dereferenced without a null check, so every entry must
                    // be an RCNotifyFns440 for a 440 instance, or an RCNotifyFns311 for a 311
                    // instance.
                    RCNotifyFns440 cur_not_440 = not_list[g] as RCNotifyFns440;
                    if (cur_not_440.not_sub_type == RCNotifyFnsType.NOTIFY_FNS_440_IN_ERR)
                    {
                        notifyes.Add(not_list[g]);
                    }
                    if ((cur_not_440.not_sub_type == RCNotifyFnsType.NOTIFY_FNS_440_IN_SUMMARY) && (cur_not_440.stat_delay_min == 0))
                    {
                        notify_in_summary = not_list[g];
                    }
                }

                if (volume == EFnsVolumeType.FNS_VOLUME_311)
                {
                    RCNotifyFns311 cur_not_311 = not_list[g] as RCNotifyFns311;
                    if (cur_not_311.not_sub_type == RCNotifyFnsType.NOTIFY_FNS_311_IN_ERR)
                    {
                        notifyes.Add(not_list[g]);
                    }
                    if ((cur_not_311.not_sub_type == RCNotifyFnsType.NOTIFY_FNS_311_IN_SUMMARY) && (cur_not_311.stat_delay_min == 0))
                    {
                        notify_in_summary = not_list[g];
                    }

                }
            }
        }

        /// <summary>
        /// Removes the last dotted segment of the name without extension and keeps the extension.
        /// Example: "NARW_X.abc.zip" becomes "NARW_X.zip". A name with no inner dot, or whose only
        /// dot is at position 0, is returned unchanged.
        /// </summary>
        protected string get_normalized_smev_arch_name(string in_full_path)
        {
            string ext = Path.GetExtension(in_full_path);
            string fname_woe = Path.GetFileNameWithoutExtension(in_full_path);
            int dot_pos = -1;
            for (int g = fname_woe.Length - 1; g >= 0; g--)
            {
                if (fname_woe[g] == '.')
                {
                    dot_pos = g;
                    break;
                }
            }
            if (dot_pos > 0)
                return fname_woe.Substring(0, dot_pos) + ext;
            return Path.GetFileName(in_full_path);
        }

        /// <summary>
        /// Finds the envelope written beside a SMEV archive. The part after the last dot of the
        /// name without extension must look like a 36-character guid (dashes at 8, 13, 18 and 23).
        /// Example: "D:\s\a.&lt;guid&gt;.zip" gives "D:\s\_rc_processed.&lt;guid&gt;.xml".
        /// Otherwise it returns "".
        /// </summary>
        protected string get_corr_xml_cba_path(string in_zip)
        {
            string f_label = Path.GetFileNameWithoutExtension(in_zip);
            string dinr_n = Path.GetDirectoryName(in_zip);

            string guid = "";
            bool found_point = false;
            for (int g = f_label.Length - 1; g >= 0; g--)
            {
                if (f_label[g] == '.')
                {
                    found_point = true;
                    break;
                }
                guid = f_label[g] + guid;
            }
            if (found_point && guid.Length == 36 && guid[8] == '-' && guid[13] == '-' && guid[18] == '-' && guid[23] == '-')
                return Path.Combine(dinr_n, "_rc_processed." + guid + ".xml");
            return "";
        }

        //добавить вх файл(один или распаковать архив) в список
        public bool add_source_arch(string input_file, out string err_txt1, int source_id, out string smev_arch_normalized_name)
        {
            // Returns true when the input has been queued. On failure it returns false with
            // err_txt1 set, because every exception is caught in this method.
            // smev_arch_normalized_name is filled only on the 440 SMEV path.
            smev_arch_normalized_name = "";
            bool found = false;
            err_txt1 = "";
            List<RCFnsTempFile> _new_arch_files = new List<RCFnsTempFile>();
            int phz;
            // An input already named with the error prefix comes from an earlier failed session.
            // It is queued as is, without unpacking, and unpack_tran_tmp311/440 later read its
            // phase and strip the prefix.
            if (check_is_file_error_fns(input_file, out phz, volume))
            {
                bool cont = false;
                try
                {
                    RCFnsTempFile tfn = new RCFnsTempFile();
                    tfn.att_file_full = "";
                    tfn.att_file_short = "";
                    // The prefixed name is kept as out_file_short, and the unpack methods take the
                    // original name from its 44th character onwards.
                    tfn.out_file_short = Path.GetFileName(input_file);
                    tfn.real_file_path = arch_tmp_dir + "\\";
                    tfn.real_file_path += Path.GetFileName(input_file);
                    tfn.source_file_dir = Path.GetDirectoryName(input_file);
                    File.Copy(input_file, tfn.real_file_path, true);
                    tfn._input_id = source_id;
                    // A retried 440 SMEV zip in envelope mode needs its SMEV ids again. The
                    // matching _rc_processed envelope is copied into the work folder and parsed
                    // under the tns:DOCVZKRORGRequest root.
                    if (volume == EFnsVolumeType.FNS_VOLUME_440 && in_arch_440_mode == EFns440OptInArchSorting.FNS_IN_SORT_SMEV &&
                        fns_conf.smev_in_arch_mode == EFns440OptArchModeSMEV.FNS_IN_ARCH_MODE_SMEV_CBA && Path.GetExtension(input_file).ToLower() == ".zip")
                    {
                        string f_cba = get_corr_xml_cba_path(input_file);
                        if (f_cba == "")
                            throw new System.Exception("Ошибка поиска соотв.конверта для адаптера-СМЭВ");
                        if (!File.Exists(f_cba))
                            throw new System.Exception("Ошибка поиска соотв.конверта для адаптера-СМЭВ (файл не найден)");
                        string tmp_cba = arch_tmp_dir + "\\" + base_utils.create_file_guid() + "\\";
                        Directory.CreateDirectory(tmp_cba);
                        tmp_cba += Path.GetFileName(f_cba);
                        File.Copy(f_cba, tmp_cba);
                        SmevCbaFactory.extract_zapr_client_id_from_in_cba_xml(tmp_cba, out tfn.cba_xml_zapros_id, out tfn.cba_xml_client_id, "tns:DOCVZKRORGRequest", out tfn.smev_query_time, out tfn.smev_message_id);
                    }

                    // Same for a retried 311 SMEV FNS zip, unless zip transfer is on. Those
                    // archives have no separate envelope to read.
                    if (volume == EFnsVolumeType.FNS_VOLUME_311 && in_arch_311_mode == EFns311OptInArchSorting.FNS_IN_SORT_311_SMEV_FNS &&
                            Path.GetExtension(input_file).ToLower() == ".zip" && ! use_zip_transfer_311_smev)
                    {
                        string f_cba = get_corr_xml_cba_path(input_file);
                        if (f_cba == "")
                            throw new System.Exception("Ошибка поиска соотв.конверта для адаптера-СМЭВ");
                        if (!File.Exists(f_cba))
                            throw new System.Exception("Ошибка поиска соотв.конверта для адаптера-СМЭВ (файл не найден)");
                        string tmp_cba = arch_tmp_dir + "\\" + base_utils.create_file_guid() + "\\";
                        Directory.CreateDirectory(tmp_cba);
                        tmp_cba += Path.GetFileName(f_cba);
                        File.Copy(f_cba, tmp_cba);
                        SmevCbaFactory.extract_zapr_client_id_from_in_cba_xml(tmp_cba, out tfn.cba_xml_zapros_id, out tfn.cba_xml_client_id, "tns:REZSCH86Request", out tfn.smev_query_time, out tfn.smev_message_id);
                    }

                    // Error-named inputs are not added to source_ids, so get_runtime_errors
                    // reports their failures one by one and not grouped per input.
                    source_files_list.Add(tfn);
                    cont = true;
                }
                catch (Exception ex)
                {
                    err_txt1 = "Ошибка обработки файла " + Path.GetFileName(input_file) + ": " + ex.Message;
                    cont = false;
                }
                return cont;
            }

            //определение типа
            try
            {
                // The 311 SMEV modes queue the archive itself, without unpacking it;
                // unpack_tran_tmp311 opens it later as a zip.
                if (in_arch_311_mode == EFns311OptInArchSorting.FNS_IN_SORT_311_SMEV_FNS || in_arch_311_mode == EFns311OptInArchSorting.FNS_IN_SORT_311_SMEV_FSR)
                {
                    if (volume == EFnsVolumeType.FNS_VOLUME_311)
                    {
                        string tmp_name = get_normalized_smev_arch_name(input_file);
                        // The normalized name must be exactly 25 characters including the
                        // extension and must start with NARW (FNS mode) or SFRW (FSR mode). Any
                        // other name makes the input fail here.
                        if (tmp_name.Length != 25)
                            throw new System.Exception("Имя входного архива не соответствует регламенту СМЭВ-311П");
                        if ((in_arch_311_mode == EFns311OptInArchSorting.FNS_IN_SORT_311_SMEV_FNS) && (!tmp_name.ToUpper().StartsWith("NARW")))
                            throw new System.Exception("Имя входного архива не соответствует регламенту СМЭВ-311П-ФНС");
                        if ((in_arch_311_mode == EFns311OptInArchSorting.FNS_IN_SORT_311_SMEV_FSR) && (!tmp_name.ToUpper().StartsWith("SFRW")))
                            throw new System.Exception("Имя входного архива не соответствует регламенту СМЭВ-311П-СФР");
                        RCFnsTempFile fn1 = new RCFnsTempFile();
                        fn1.att_file_full = input_file;
                        fn1.att_file_short = Path.GetFileName(input_file);
                        fn1.out_file_short = tmp_name;
                        fn1.source_file_dir = Path.GetDirectoryName(input_file);
                        fn1.real_file_path = arch_tmp_dir + "\\";
                        //защита от перетирания папки
                        if (File.Exists(arch_tmp_dir + "\\" + tmp_name))
                        {
                            string aa = arch_tmp_dir + "\\" + base_utils.create_file_guid();
                            Directory.CreateDirectory(aa);
                            fn1.real_file_path = aa + "\\";
                        }
                        fn1.real_file_path += tmp_name;
                        File.Copy(input_file, fn1.real_file_path, true);
                        // The envelope root depends on the mode: "tns:REZSCH86Request" for FNS and
                        // "Request" for FSR. The query id, client id, query time and message id
                        // read from it are kept on the work item.
                        if (!use_zip_transfer_311_smev)
                        {
                            string f_cba = get_corr_xml_cba_path(input_file);
                            if (f_cba == "")
                                throw new System.Exception("Ошибка поиска соотв.конверта для адаптера-СМЭВ");
                            if (!File.Exists(f_cba))
                                throw new System.Exception("Ошибка поиска соотв.конверта для адаптера-СМЭВ (файл не найден)");
                            string tmp_cba = arch_tmp_dir + "\\" + base_utils.create_file_guid() + "\\";
                            Directory.CreateDirectory(tmp_cba);
                            tmp_cba += Path.GetFileName(f_cba);
                            File.Copy(f_cba, tmp_cba);
                            string root = "";
                            if (in_arch_311_mode == EFns311OptInArchSorting.FNS_IN_SORT_311_SMEV_FNS)
                            {
                                root = "tns:REZSCH86Request";
                            }
                            if (in_arch_311_mode == EFns311OptInArchSorting.FNS_IN_SORT_311_SMEV_FSR)
                            {
                                root = "Request";
                            }
                            SmevCbaFactory.extract_zapr_client_id_from_in_cba_xml(tmp_cba, out fn1.cba_xml_zapros_id, out fn1.cba_xml_client_id, root, out fn1.smev_query_time, out fn1.smev_message_id);
                        }
                        _new_arch_files.Add(fn1);
                        fn1._input_id = source_id;
                        found = true;
                        // This path queues the item without adding source_id to source_ids.
                        source_files_list.Add(fn1);
                        return found;
                    }
                }
                // 440 SMEV inputs: in zip mode and in the 403 and 6952 modes the archive is queued
                // directly under its normalized name. In envelope mode the outer zip is opened and
                // its single inner file is queued.
                if (in_arch_440_mode == EFns440OptInArchSorting.FNS_IN_SORT_SMEV || in_arch_440_mode == EFns440OptInArchSorting.FNS_IN_SORT_SMEV_403 ||
                    in_arch_440_mode == EFns440OptInArchSorting.FNS_IN_SORT_SMEV_6952)
                {
                    if (volume == EFnsVolumeType.FNS_VOLUME_440)
                    {
                        bool is_in_direct = false;

                        if (in_arch_440_mode != EFns440OptInArchSorting.FNS_IN_SORT_440)
                            smev_arch_normalized_name = get_normalized_smev_arch_name(input_file);

                        // is_in_direct is true for SMEV in zip mode and for the 403 and 6952
                        // modes. Only SMEV in envelope mode goes on to unzip.
                        if (in_arch_440_mode == EFns440OptInArchSorting.FNS_IN_SORT_SMEV && fns_conf.smev_in_arch_mode == EFns440OptArchModeSMEV.FNS_IN_ARCH_MODE_SMEV_ZIP)
                            is_in_direct = true;
                        if (in_arch_440_mode == EFns440OptInArchSorting.FNS_IN_SORT_SMEV_403 || in_arch_440_mode == EFns440OptInArchSorting.FNS_IN_SORT_SMEV_6952)
                            is_in_direct = true;
                        if (is_in_direct)
                        {
                            RCFnsTempFile fn1 = new RCFnsTempFile();
                            fn1.att_file_full = input_file;
                            fn1.att_file_short = smev_arch_normalized_name;
                            fn1.out_file_short = smev_arch_normalized_name;
                            fn1.source_file_dir = Path.GetDirectoryName(input_file);
                            fn1.real_file_path = arch_tmp_dir + "\\";
                            if (File.Exists(arch_tmp_dir + "\\" + smev_arch_normalized_name))
                            {
                                string aa = arch_tmp_dir + "\\" + base_utils.create_file_guid();
                                Directory.CreateDirectory(aa);
                                fn1.real_file_path = aa + "\\";
                            }
                            fn1.real_file_path += smev_arch_normalized_name;
                            File.Copy(input_file, fn1.real_file_path, true);
                        
                            // The envelope is read only in envelope mode. 6952 envelopes use the
                            // DOCFNS440PRequest root; the others use DOCVZKRORGRequest.
                            if (fns_conf.smev_in_arch_mode == EFns440OptArchModeSMEV.FNS_IN_ARCH_MODE_SMEV_CBA)
                            {
                                string f_cba = get_corr_xml_cba_path(input_file);
                                if (f_cba == "")
                                    throw new System.Exception("Ошибка поиска соотв.конверта для адаптера-СМЭВ");
                                if (!File.Exists(f_cba))
                                    throw new System.Exception("Ошибка поиска соотв.конверта для адаптера-СМЭВ (файл не найден)");
                                string tmp_cba = arch_tmp_dir + "\\" + base_utils.create_file_guid() + "\\";
                                Directory.CreateDirectory(tmp_cba);
                                tmp_cba += Path.GetFileName(f_cba);
                                File.Copy(f_cba, tmp_cba);
                                string cba_root_name = "DOCVZKRORGRequest";
                                if(in_arch_440_mode == EFns440OptInArchSorting.FNS_IN_SORT_SMEV_6952)
                                    cba_root_name = "DOCFNS440PRequest";
                                SmevCbaFactory.extract_zapr_client_id_from_in_cba_xml(tmp_cba, out fn1.cba_xml_zapros_id, out fn1.cba_xml_client_id, cba_root_name,out fn1.smev_query_time, out fn1.smev_message_id);
                            }

                            _new_arch_files.Add(fn1);
                            fn1._input_id = source_id;
                            found = true;
                            source_files_list.Add(fn1);
                            return found;
                        }
                        //распаковка zip-архива СМЭВ
                        CRMyArj m_ex = new CRMyArj(input_file, true, SevenZipFormat.Zip);
                        List<string> _arch_f;
                        m_ex.get_f_names(out _arch_f, true);
                        if (_arch_f.Count == 0)
                            throw new System.Exception("Архив не содержит внутри файлов!");

                        if (_arch_f.Count != 1)
                            throw new System.Exception("Zip архив должен содержать внутри только 1 элемент!");
						string ex_msg = "";
                        for (int t = 0; t < _arch_f.Count; t++)
                        {
                            RCFnsTempFile fn1 = new RCFnsTempFile();
                            fn1.att_file_full = input_file;
                            fn1.att_file_short = Path.GetFileName(input_file);
                            fn1.out_file_short = _arch_f[t];
                            fn1.source_file_dir = Path.GetDirectoryName(input_file);
                            fn1.real_file_path = arch_tmp_dir + "\\";
                            //защита от перетирания папки
                            if (File.Exists(arch_tmp_dir + "\\" + _arch_f[t]))
                            {
                                string aa = arch_tmp_dir + "\\" + base_utils.create_file_guid();
                                Directory.CreateDirectory(aa);
                                fn1.real_file_path = aa + "\\";
                            }
                            fn1.real_file_path += (_arch_f[t]);
                            // Entry names come from the archive and may contain folder parts. The
                            // resolved path is checked before extract_file_by_num writes anything.
                            check_path_in_tmp_dir(fn1.real_file_path);
                            m_ex.extract_file_by_num(t, fn1.real_file_path);
                            if (fns_conf.smev_in_arch_mode == EFns440OptArchModeSMEV.FNS_IN_ARCH_MODE_SMEV_CBA)
                            {
                                string f_cba = get_corr_xml_cba_path(input_file);
                                if (f_cba == "")
                                    throw new System.Exception("Ошибка поиска соотв.конверта для адаптера-СМЭВ");
                                if (!File.Exists(f_cba))
                                    throw new System.Exception("Ошибка поиска соотв.конверта для адаптера-СМЭВ (файл не найден)");
                                string tmp_cba = arch_tmp_dir + "\\" + base_utils.create_file_guid() + "\\";
                                Directory.CreateDirectory(tmp_cba);
                                tmp_cba += Path.GetFileName(f_cba);
                                File.Copy(f_cba, tmp_cba);
                                SmevCbaFactory.extract_zapr_client_id_from_in_cba_xml(tmp_cba, out fn1.cba_xml_zapros_id, out fn1.cba_xml_client_id, "DOCVZKRORGRequest", out fn1.smev_query_time, out fn1.smev_message_id);
                            }
                            _new_arch_files.Add(fn1);
                        }
                        m_ex.dispose();
                        if (_new_arch_files.Count == 0)
                            if (_arch_f.Count == 1)
                                throw new System.Exception(ex_msg);
                            else
                                throw new System.Exception("все файлы были извлечены с ошибками, крайняя ошибка:" + ex_msg);
                        found = true;
                        // Here source_id is recorded, so get_runtime_errors can later tell whether
                        // anything from this input survived.
                        source_ids.Add(source_id);
                        for (int t = 0; t < _new_arch_files.Count; t++)
                        {
                            _new_arch_files[t]._input_id = source_id;
                            source_files_list.Add(_new_arch_files[t]);
                        }
                        return found;
                    }
                }


                // With cancel_external_arch set, the input file is queued as it is, without
                // opening it as an archive.
                if (fns_conf.cancel_external_arch)
                {
                    string tmp_name = Path.GetFileName(input_file);
                    RCFnsTempFile fn1 = new RCFnsTempFile();
                    fn1.source_file_dir = Path.GetDirectoryName(input_file);
                    fn1.att_file_full = input_file;
                    fn1.att_file_short = "";
                    fn1.out_file_short = tmp_name;
                    fn1._input_id = source_id;

                    fn1.real_file_path = arch_tmp_dir + "\\" + tmp_name;
                    //защита от перетирания папки
                    if (File.Exists(fn1.real_file_path))
                    {
                        fn1.real_file_path = arch_tmp_dir + "\\" + base_utils.create_file_guid();
                        Directory.CreateDirectory(fn1.real_file_path);
                        fn1.real_file_path += "\\";
                        fn1.real_file_path += tmp_name;
                    }

                    File.Copy(input_file, fn1.real_file_path, true);
                    source_ids.Add(source_id);
                    source_files_list.Add(fn1);
                    found = true;
                }//if( fns_conf.cancel_external_arch)
                else
                {
                    //распаковка внешнего архива
                    CRMyArj m_ex = new CRMyArj(input_file, true);
                    // Otherwise the input is treated as an outer archive, and every entry is
                    // extracted into the work folder and queued with att_file_short set to the
                    // outer archive's name.
                    List<string> _arch_f;
                    m_ex.get_f_names(out _arch_f, true);
                    if (_arch_f.Count == 0)
                        throw new System.Exception("Архив не содержит внутри файлов!");
					string ex_msg = "";
                    for (int t = 0; t < _arch_f.Count; t++)
                    {
                        RCFnsTempFile fn1 = new RCFnsTempFile();
                        fn1.att_file_full = input_file;
                        fn1.att_file_short = Path.GetFileName(input_file);
                        fn1.out_file_short = _arch_f[t];
                        fn1.source_file_dir = Path.GetDirectoryName(input_file);
                        fn1.real_file_path = arch_tmp_dir + "\\";
                        //защита от перетирания папки
                        if (File.Exists(arch_tmp_dir + "\\" + _arch_f[t]))
                        {
                            string aa = arch_tmp_dir + "\\" + base_utils.create_file_guid();
                            Directory.CreateDirectory(aa);
                            fn1.real_file_path = aa + "\\";
                        }
                        fn1.real_file_path += (_arch_f[t]);
                        check_path_in_tmp_dir(fn1.real_file_path);
                        m_ex.extract_file_by_num(t, fn1.real_file_path);
                        _new_arch_files.Add(fn1);
                    }
                    m_ex.dispose();
                    if (_new_arch_files.Count == 0)
                        if (_arch_f.Count == 1)
                            throw new System.Exception(ex_msg);
                        else
                            throw new System.Exception("все файлы были извлечены с ошибками, крайняя ошибка:" + ex_msg);
                    found = true;
                    source_ids.Add(source_id);
                    for (int t = 0; t < _new_arch_files.Count; t++)
                    {
                        _new_arch_files[t]._input_id = source_id;
                        source_files_list.Add(_new_arch_files[t]);
                    }
                }
            }
            catch (Exception ex)
            {
                // The wording of the error changes only with cancel_external_arch ("unpacking" or
                // "processing"). found stays false because it is set only after all steps succeed.
                string tmp_op = "разархивации";
                if (fns_conf.cancel_external_arch) tmp_op = "обработки";
                err_txt1 = "Ошибка " + tmp_op + " файла " + Path.GetFileName(input_file) + ": " + ex.Message;
            }
            return found;
        }


        /// <summary>
        /// Matches, ignoring case, an .arj name whose stem is 17 characters starting with "an",
        /// "bn" or "en", or 14 characters starting with 'c' or 'd'. Example: a 17-character stem
        /// beginning "bn" gives true; a .zip name gives false.
        /// </summary>
        private bool is_311_ko_arch(string short_f_name)
        {
            short_f_name = short_f_name.ToLower();
            bool retv = false;
            if (Path.GetExtension(short_f_name) == ".arj")
            {
                short_f_name = short_f_name.Substring(0, short_f_name.Length - 4);
                if (short_f_name.Length == 17)
                {
                    if (short_f_name.IndexOf("an") == 0 || short_f_name.IndexOf("bn") == 0 || short_f_name.IndexOf("en") == 0)
                        retv = true;
                }
                else if (short_f_name.Length == 14)
                {
                    if (short_f_name[0] == 'c' || short_f_name[0] == 'd')
                        retv = true;
                }
            }
            return retv;
        }

        /// <summary>
        /// Recognizes the transport archive names of the 311 volume and marks the source type on
        /// arch_stat. A zip starting NAR or SFR counts; so does an arj with a 17-character stem
        /// starting on, nn or un, or a 14-character stem starting p or s. On a match the transport
        /// and outer names are copied into arch_stat.
        /// </summary>
        private bool is_311_foiv_arch(RCFnsTempFile in_file, Fns311440NoteInfoIn_Stat arch_stat)
        {
            var short_f_name = in_file.out_file_short;
            short_f_name = short_f_name.ToLower();
            bool retv = false;
            if (Path.GetExtension(short_f_name) == ".zip")
            {
                if (short_f_name.ToUpper().StartsWith("NAR"))
                {
                    arch_stat.is_arch_fns_type = true;
                    retv = true;
                }
                if (short_f_name.ToUpper().StartsWith("SFR"))
                {
                    arch_stat.is_arch_sfr_type = true;
                    retv = true;
                }
            }
            if (Path.GetExtension(short_f_name) == ".arj")
            {
                short_f_name = short_f_name.Substring(0, short_f_name.Length - 4);
                if (short_f_name.Length == 17)
                {
                    if (short_f_name.IndexOf("on") == 0 || short_f_name.IndexOf("nn") == 0 || short_f_name.IndexOf("un") == 0)
                    {
                        arch_stat.is_arch_fns_type = true;
                        retv = true;
                    }
                }
                else if (short_f_name.Length == 14)
                {
                    if (short_f_name[0] == 'p')
                    {
                        arch_stat.is_arch_pfr_type = true;
                        retv = true;
                    }
                    if (short_f_name[0] == 's')
                    {
                        arch_stat.is_arch_fss_type = true;
                        retv = true;
                    }
                }

            }
            if (retv)
            {
                arch_stat.tr_f_name = in_file.out_file_short;
                arch_stat.att_f_name = in_file.att_file_short;
            }
            return retv;
        }

        /// <summary>
        /// A name starting with "uv" is tested as an arj name. The two letters are dropped, then
        /// the last four characters (the extension) are replaced with ".arj", and the result is
        /// checked with is_311_ko_arch. Example: "uv" + 17-character stem beginning "an" + ".xml"
        /// gives true.
        /// </summary>
        private bool is_311_uv_tu(string short_f_name)
        {
            short_f_name = short_f_name.ToLower();
            if (short_f_name.IndexOf("uv") == 0)
            {
                short_f_name = short_f_name.Substring(2);
                if (short_f_name.Length >= 4)
                {
                    short_f_name = short_f_name.Substring(0, short_f_name.Length - 4);
                    short_f_name += ".arj";
                    return is_311_ko_arch(short_f_name);
                }
            }
            return false;
        }

        #endregion
        #region regs_unpacks_incoming
        //разархивирование, проверка, регистрация файлов и зачет tran (работа через while в очереди - пока есть файлы для регистрации, для событий
        //ошибок, или видов документов, посылаемых подтверждений в СМЭВ и т.д.
        public bool unpack_tran_tmp311(RCSignaContext sign_context, RCSignaContact sign_contact, out List<CbDocEvtParams> _docs, RCWorkContext work_context)
        {
            // Handles one queue item per call and returns false only when source_file_ind has
            // passed the end. It returns true in every other case, even when the item failed, so
            // the caller keeps calling. _docs lists the documents this call registered.
            Fns311440NoteInfoIn_KvitStat stat_kvit_item = null;
            Fns311440NoteInfoIn_Stat file_stat_item = null;
            int err_phaze = -1;//фаза, на которой ранее произошла ошибка (из имени файла); -1 - файл обрабатывается впервые
            string err_prefix_ = err_prefix(volume);
            _docs = new List<CbDocEvtParams>();
            if (source_file_ind >= source_files_list.Count)
                return false;
            RCFnsTempFile act_tfn = source_files_list[source_file_ind];
            // Only prefixed files that arrived through add_source_arch reach this branch. Files
            // renamed in this session go to source_errors_list and not back into the queue.
            if (check_is_file_error_fns(act_tfn.real_file_path, out err_phaze, volume))
            {
                string new_name3 = act_tfn.out_file_short.Substring(44);
                string new_full_name3 = Path.Combine(Path.GetDirectoryName(act_tfn.real_file_path), new_name3);
                // If the stripped name is already taken in the folder, the prefixed copy is
                // dropped from the queue and deleted.
                if (File.Exists(new_full_name3))
                {
                    source_files_list.RemoveAt(source_file_ind);
                    File.Delete(act_tfn.real_file_path);
                    new REvent(ELogLevel.UA_LOG_WARN, ELogType.UA_LOGT_USER, "В рабочей папке обработки конфликт имен файла :" + new_name3, "");
                    return true;
                }
                File.Move(act_tfn.real_file_path, new_full_name3);
                act_tfn.real_file_path = new_full_name3;
                act_tfn.out_file_short = new_name3;
            }

            int phaze = 1;
            string err_msg = "";

            //повторная обработка отдельного файла, ранее завершившейся ошибкой на фазе 5 и далее
            if (err_phaze >= 5)
            {
                // Resume path for phases 5 and later: the signature is checked only when the
                // earlier failure was at phase 5 and a sign_context exists. Files that failed at
                // phases 0 to 4 skip this branch and are classified again as new.
                if (err_phaze <= 5 && sign_context != null && !sign_context.check_file_KA_no_exc(out err_msg, act_tfn.real_file_path, act_tfn.real_file_path, sign_contact.get_s_conf_ptr()))
                {
                    act_tfn.set_err_msg(err_msg, false);
                    source_files_list.RemoveAt(source_file_ind);
                    source_errors_list.Add(act_tfn);
                    return true;
                }
                // Duplicate check for files that failed at phase 5 or 6. A file that failed later
                // goes straight to reading requisites.
                if (err_phaze <= 6)//6 - дубликат файла?
                {
                    db_factory.check_doc_for_dublies(act_tfn.real_file_path, out err_msg);
                    if (err_msg != "")
                    {
                        act_tfn.set_err_msg(err_msg, false);
                        source_files_list.RemoveAt(source_file_ind);
                        source_errors_list.Add(act_tfn);
                        return true;
                    }
                }

                //проверка чтения реквизитов
                act_tfn._rt_db_reqs = new FnsDocRequistes(act_tfn.real_file_path);
                // For the 311 SMEV modes the requisites are marked with set_is_smev(false) before
                // they are parsed.
                if (volume == EFnsVolumeType.FNS_VOLUME_311)
                    if (in_arch_311_mode == EFns311OptInArchSorting.FNS_IN_SORT_311_SMEV_FNS || in_arch_311_mode == EFns311OptInArchSorting.FNS_IN_SORT_311_SMEV_FSR)
                        act_tfn._rt_db_reqs.set_is_smev(false);

                db_factory.read_file_specs(act_tfn._rt_db_reqs, false, false, null);
                if (act_tfn._rt_db_reqs.input_check_error != "")
                {
                    err_msg = act_tfn._rt_db_reqs.input_check_error;
                    act_tfn.set_err_msg(err_msg, false);
                    source_files_list.RemoveAt(source_file_ind);
                    source_errors_list.Add(act_tfn);
                    return true;
                }
                // A 311 UV kvit is copied to the kvit backup folder, and a kvit statistics record
                // is added that holds its result and related document name.
                if ((act_tfn._rt_db_reqs.doc_type == EDocFoivType.DOC_TYPE_311_KVIT_UV))
                {
                    act_tfn._rt_db_reqs._full_reserv_path = backup_in_uv_kvits(act_tfn.real_file_path, act_tfn._rt_db_reqs);
                    stat_kvit_item = new Fns311440NoteInfoIn_KvitStat(sess_guid);
                    stat_kvit_item.f_name = act_tfn.out_file_short;
                    stat_kvit_item.kvit_result = act_tfn._rt_db_reqs.str_proc_res;
                    stat_kvit_item.related_f_name = act_tfn._rt_db_reqs.root_doc_name;
                    // Any doc_status other than 0x0100 marks the kvit record as an error.
                    if (act_tfn._rt_db_reqs.doc_status != 0x0100)
                    { stat_kvit_item.is_error_kvit = true; }
                    stat_in_cb_kvits.Add(stat_kvit_item);
                }

                string info_msg = "";
                // A false result only adds a warning record and does not stop registration.
                if (!db_factory.analyze_for_doubles_and_kvit_warnings(act_tfn._rt_db_reqs, out info_msg))
                {
                    Fns311440NoteInfoIn_WarnMsg s = new Fns311440NoteInfoIn_WarnMsg(info_msg, act_tfn.out_file_short, sess_guid);
                    stat_warnings.Add(s);
                }

                //запись всего в бд
                db_factory.register_doc_file_db(act_tfn._rt_db_reqs, null);
                // Retried files have no transport context, so the size is -1 and no transport name
                // is passed.
                CbDocEvtParams doc_params = new CbDocEvtParams("", act_tfn.real_file_path, "", EDocIOType.DOC_IN, -1, 0, -1, -1, false);
                doc_params.set_transp_conv_path(act_tfn.att_file_short);
                _docs.Add(doc_params);
                source_file_ind++;
                return true;
            }


            // Statistics entry for the current item. It is filled in by the transport-archive
            // branch or replaced in the branches below.
            file_stat_item = new Fns311440NoteInfoIn_Stat(sess_guid, null, in_arch_311_mode);

            // проверка на принадлежность к ФОИВ типу данных
            bool file_in_foiv_Data_Package_list = is_311_foiv_arch(act_tfn, file_stat_item);

            // Checked only when the item is not a recognised transport archive (see the else-if
            // chain below).
            var is_tu_kvit = is_311_uv_tu(act_tfn.out_file_short);



            if (file_in_foiv_Data_Package_list)
            {
                FnsTranRequisites transp_reqs = new FnsTranRequisites(act_tfn.out_file_short);
                // The SMEV ids parsed from the envelope by add_source_arch are carried into the
                // transport requisites. They are later stored with save_client_id_zapr_id.
                transp_reqs.smev_client_id = act_tfn.cba_xml_client_id;
                transp_reqs.smev_zapros_id = act_tfn.cba_xml_zapros_id;
                transp_reqs.smev_query_time = act_tfn.smev_query_time;
                transp_reqs.svk_att_f_name = act_tfn.att_file_short;
                transp_reqs.smev_message_id = act_tfn.smev_message_id;

                phaze = 2;

                // The size is taken now because the archive is moved to backup before the document
                // events are built.
                long tmp_file_size = new System.IO.FileInfo(act_tfn.real_file_path).Length;

                //отсеиваем повторы транспортных архивов(если не current_rule_is_temporary)
                if (err_phaze == -1 && work_context.get_rule_is_temporary() == false)
                {
                    string err_msg1 = "";
                    // A transport archive that was seen before is refused at phase 2. This check
                    // runs only on a first attempt (err_phaze -1) and only when the rule is not
                    // temporary.
                    if (!db_factory.analyze_for_doubles_transp_files(transp_reqs, out err_msg1))
                    {
                        string err_msg2 = "Ошибка обработки транспортного файла " + Path.GetFileName(act_tfn.out_file_short) + ": " + err_msg1;
                        RCFnsTempFile arch_file = new RCFnsTempFile(act_tfn);
                        arch_file.real_file_path = arch_tmp_dir + "\\";
                        // Error file name: prefix, phase digit, new guid, original name. Example:
                        // "_311in_2" + guid + "NARW….zip", 44 characters before the original name,
                        // so check_is_file_error_fns and the resume code can read it back.
                        arch_file.real_file_path += err_prefix_ + phaze.ToString() + Guid.NewGuid() + act_tfn.out_file_short;
                        arch_file.set_err_msg(err_msg2, true);
                        File.Move(act_tfn.real_file_path, arch_file.real_file_path);
                        source_files_list.RemoveAt(source_file_ind);
                        source_errors_list.Add(arch_file);
                        file_stat_item.err_count = 1;
                        stat_in_files.Add(file_stat_item);
                        return true;

                    }
                }//if (work_context.get_rule_is_temporary() == false)

                List<RCFnsTempFile> _new_arch_files = new List<RCFnsTempFile>();
                int arch_f_count = -1;
                CRMyArj m_ex = null;
                try
                {
                    // 311 SMEV archives are opened explicitly as zip; other archives use the
                    // default format of CRMyArj.
                    if (volume == EFnsVolumeType.FNS_VOLUME_311)
                    {
                        if (in_arch_311_mode == EFns311OptInArchSorting.FNS_IN_SORT_311_SMEV_FNS || in_arch_311_mode == EFns311OptInArchSorting.FNS_IN_SORT_311_SMEV_FSR)
                            m_ex = new CRMyArj(act_tfn.real_file_path, true, SevenZipFormat.Zip);
                        else
                            m_ex = new CRMyArj(act_tfn.real_file_path, true);
                    }
                    else
                        m_ex = new CRMyArj(act_tfn.real_file_path, true);
                    List<string> arch_f;
                    m_ex.get_f_names(out arch_f, true);
                    if (arch_f.Count == 0)
                        throw new System.Exception("архив не содержит файлов");
                    arch_f_count = arch_f.Count;
                    for (int t = 0; t < arch_f.Count; t++)
                    {
                        RCFnsTempFile arch_file = new RCFnsTempFile(act_tfn);
                        arch_file.trasn_file_short = act_tfn.out_file_short;
                        arch_file.out_file_short = arch_f[t];
                        arch_file.real_file_path = arch_tmp_dir + "\\";
                        //защита от перетирания папки
                        arch_file.real_file_path += (arch_f[t]);
                        // The collision test uses the entry's name with .xml, and on a collision
                        // the entry is written under that .xml name in a new guid subfolder.
                        if (File.Exists(arch_tmp_dir + "\\" + Path.GetFileNameWithoutExtension(arch_f[t]) + ".xml"))
                        {
                            string aa = arch_tmp_dir + "\\" + base_utils.create_file_guid();
                            Directory.CreateDirectory(aa);
                            arch_file.real_file_path = aa + "\\" + Path.GetFileNameWithoutExtension(arch_f[t]) + ".xml";
                        }
                        // Archive entry names are checked before extraction, in the same way as in
                        // add_source_arch.
                        check_path_in_tmp_dir(arch_file.real_file_path);
                        m_ex.extract_file_by_num(t, arch_file.real_file_path);
                        _new_arch_files.Add(arch_file);
                    }
                    m_ex.dispose();
                }
                catch (Exception ex)
                {
                    // Any failure while opening or extracting sends the whole archive to the
                    // errors at phase 2. The archive is released before its file is renamed.
                    string err_msg1 = "Ошибка разархивации файла " + Path.GetFileName(act_tfn.out_file_short) + ": " + ex.Message;
                    RCFnsTempFile arch_file = new RCFnsTempFile(act_tfn);
                    arch_file.real_file_path = arch_tmp_dir + "\\";
                    arch_file.real_file_path += err_prefix_ + phaze.ToString() + Guid.NewGuid() + act_tfn.out_file_short;
                    arch_file.set_err_msg(err_msg1, err_phaze == -1);
                    if (m_ex != null)
                        m_ex.dispose();
                    File.Move(act_tfn.real_file_path, arch_file.real_file_path);
                    source_files_list.RemoveAt(source_file_ind);
                    source_errors_list.Add(arch_file);
                    file_stat_item.err_count = 1;
                    stat_in_files.Add(file_stat_item);
                    return true;
                }

                // Only a fully extracted archive is backed up or deleted, and the folder returned
                // becomes the transport's reserve path.
                transp_reqs.full_reserv_path = backup_and_move_in_arch_files(act_tfn.real_file_path);
                source_files_list.RemoveAt(source_file_ind);
                if (arch_f_count != -1)
                    file_stat_item.arch_list_f_count = arch_f_count;
                for (int t = 0; t < _new_arch_files.Count; t++)
                {
                    string err_msg1 = "";
                    // Each extracted file goes through phase 5 (signature, only when a
                    // sign_context is given), phase 6 (duplicates) and phase 7 (requisites). A
                    // failure renames the file with the current phase and drops it from this
                    // batch.
                    phaze = 5;
                    if (sign_context != null && !sign_context.check_file_KA_no_exc(out err_msg1, _new_arch_files[t].real_file_path, _new_arch_files[t].real_file_path, sign_contact.get_s_conf_ptr()))
                    {
                        RCFnsTempFile arch_file = new RCFnsTempFile(_new_arch_files[t]);
                        arch_file.real_file_path = arch_tmp_dir + "\\";
                        arch_file.real_file_path += err_prefix_ + phaze.ToString() + Guid.NewGuid() + _new_arch_files[t].out_file_short;
                        arch_file.set_err_msg(err_msg1, err_phaze <= 2);
                        File.Move(_new_arch_files[t].real_file_path, arch_file.real_file_path);
                        // After RemoveAt the next file moves down into index t, so t is stepped
                        // back to avoid skipping it.
                        _new_arch_files.RemoveAt(t);
                        t--;
                        source_errors_list.Add(arch_file);
                        file_stat_item.err_count++;
                        continue;
                    }
                    //провверки после закачки
                    phaze = 6;
                    db_factory.check_doc_for_dublies(_new_arch_files[t].real_file_path, out err_msg1);
                    if (err_msg1 != "")
                    {
                        RCFnsTempFile arch_file = new RCFnsTempFile(_new_arch_files[t]);
                        arch_file.real_file_path = arch_tmp_dir + "\\";
                        arch_file.real_file_path += err_prefix_ + phaze.ToString() + Guid.NewGuid() + _new_arch_files[t].out_file_short;
                        arch_file.set_err_msg(err_msg1, err_phaze <= 2);
                        File.Move(_new_arch_files[t].real_file_path, arch_file.real_file_path);
                        _new_arch_files.RemoveAt(t);
                        t--;
                        source_errors_list.Add(arch_file);
                        file_stat_item.err_count++;
                        continue;
                    }
                    phaze = 7;
                    _new_arch_files[t]._rt_db_reqs = new FnsDocRequistes(_new_arch_files[t].real_file_path);
                    if (volume == EFnsVolumeType.FNS_VOLUME_311)
                        if (in_arch_311_mode == EFns311OptInArchSorting.FNS_IN_SORT_311_SMEV_FNS || in_arch_311_mode == EFns311OptInArchSorting.FNS_IN_SORT_311_SMEV_FSR)
                            _new_arch_files[t]._rt_db_reqs.set_is_smev(false);

                    db_factory.read_file_specs(_new_arch_files[t]._rt_db_reqs, false, false, null);
                    if (_new_arch_files[t]._rt_db_reqs.input_check_error != "")
                    {
                        err_msg1 = _new_arch_files[t]._rt_db_reqs.input_check_error;
                        RCFnsTempFile arch_file = new RCFnsTempFile(_new_arch_files[t]);
                        arch_file.real_file_path = arch_tmp_dir + "\\";
                        arch_file.real_file_path += (err_prefix_ + phaze.ToString() + Guid.NewGuid() + _new_arch_files[t].out_file_short);
                        arch_file.set_err_msg(err_msg1, err_phaze <= 2);
                        File.Move(_new_arch_files[t].real_file_path, arch_file.real_file_path);
                        _new_arch_files.RemoveAt(t);
                        t--;
                        source_errors_list.Add(arch_file);
                        file_stat_item.err_count++;
                        continue;
                    }
                }//foreach

                // The transport is registered only if at least one of its files survived.
                // register_tr_file_db runs first so that tr_id exists for save_client_id_zapr_id
                // below.
                if (_new_arch_files.Count > 0)
                {
                    db_factory.register_tr_file_db(transp_reqs);

                    transp_reqs.file_count = _new_arch_files.Count;
                    //вставка в обратном порядке - порядок файлов сохраняется
                    for (int i = _new_arch_files.Count - 1; i >= 0; i--)
                    {
                        // Inserting at the same index from last to first keeps extraction order in
                        // the queue. Example: survivors a, b, c inserted as c, b, a at index k end
                        // up as k:a, k+1:b, k+2:c. _docs is filled in this loop and therefore ends
                        // up in reverse order.
                        _new_arch_files[i]._rt_db_reqs.tran_file_data = new FnsTranRequisites(transp_reqs);
                        // The stat entry is appended after this loop, so stat_in_files.Count is
                        // the index it will take. It is set only on first, non-temporary runs;
                        // process_file_copy_error relies on it.
                        if (err_phaze == -1 && work_context.get_rule_is_temporary() == false)
                         _new_arch_files[i]._arch_stat_rt_idx = stat_in_files.Count;

                        source_files_list.Insert(source_file_ind, _new_arch_files[i]);
                        CbDocEvtParams doc_params = new CbDocEvtParams("", _new_arch_files[i].real_file_path, _new_arch_files[i].trasn_file_short, EDocIOType.DOC_IN, tmp_file_size, 0, -1, -1, false);
                        doc_params.set_transp_conv_path(_new_arch_files[i].att_file_short);
                        doc_params.conv_file_capacity = arch_f_count;
                        _docs.Add(doc_params);
                    }
                    // Moves the cursor past the inserted files, so the next call takes the item
                    // that followed the archive.
                    source_file_ind += _new_arch_files.Count;

                    for (int i = 0; i < _new_arch_files.Count; i++)
                    {
                        string info_msg = "";
                        if (!db_factory.analyze_for_doubles_and_kvit_warnings(_new_arch_files[i]._rt_db_reqs, out info_msg))
                        {
                            Fns311440NoteInfoIn_WarnMsg s = new Fns311440NoteInfoIn_WarnMsg(info_msg, _new_arch_files[i].out_file_short, sess_guid);
                            s.att_f_name = transp_reqs.svk_att_f_name;
                            s.tr_f_name = transp_reqs.short_f_name;
                            stat_warnings.Add(s);
                            file_stat_item.warn_count++;
                        }
                        file_stat_item.add_sd_doc(_new_arch_files[i]._rt_db_reqs.short_file_name, _new_arch_files[i]._rt_db_reqs.get_db_id());
                        db_factory.register_doc_file_db(_new_arch_files[i]._rt_db_reqs, null);
                    }
                    // The statistics entry is appended even when every file failed, so it always
                    // carries the error count.
                    file_stat_item.on_end_add_docs();

                    // The SMEV ids are stored only when both are non-empty and the transport got a
                    // database id.
                    if (transp_reqs.smev_client_id != "" && transp_reqs.smev_zapros_id != "" && transp_reqs.tr_id > 0)
                    {
                        db_factory.save_client_id_zapr_id(transp_reqs.tr_id, transp_reqs.smev_client_id, transp_reqs.smev_zapros_id, transp_reqs.smev_message_id, "", transp_reqs.smev_query_time, false);
                    }
                }
                stat_in_files.Add(file_stat_item);
            } ///311-фнс(фср)
            else if (is_tu_kvit)
            {
                string err_msg1 = "";
                phaze = 5;
                // The signature of a TU kvit is checked only when check_in311_tu_kvit_sign is on.
                // In that case sign_context is used without a null check, so it must be supplied.
                if (fns_conf.check_in311_tu_kvit_sign)
                {
                    if (!sign_context.check_file_KA_no_exc(out err_msg1, act_tfn.real_file_path, act_tfn.real_file_path, sign_contact.get_s_conf_ptr()))
                    {

                        RCFnsTempFile arch_file = new RCFnsTempFile(act_tfn);
                        arch_file.real_file_path = arch_tmp_dir + "\\";
                        arch_file.real_file_path += err_prefix_ + phaze.ToString() + Guid.NewGuid() + act_tfn.out_file_short;
                        arch_file.set_err_msg(err_msg1, err_phaze <= 2);
                        File.Move(act_tfn.real_file_path, arch_file.real_file_path);

                        source_files_list.RemoveAt(source_file_ind);

                        source_errors_list.Add(arch_file);

                        file_stat_item = new Fns311440NoteInfoIn_Stat(sess_guid, null, in_arch_311_mode);
                        file_stat_item.is_kvit_cb_type = true;
                        file_stat_item.tr_f_name = "";
                        file_stat_item.uv_kvit_fname = act_tfn.out_file_short;
                        file_stat_item.att_f_name = act_tfn.att_file_short;
                        file_stat_item.err_count = 1;
                        stat_in_files.Add(file_stat_item);
                        return true;
                    }
                }
                phaze = 6;
                db_factory.check_doc_for_dublies(act_tfn.real_file_path, out err_msg1);
                if (err_msg1 != "")
                {
                    RCFnsTempFile arch_file = new RCFnsTempFile(act_tfn);
                    arch_file.real_file_path = arch_tmp_dir + "\\";
                    arch_file.real_file_path += err_prefix_ + phaze.ToString() + Guid.NewGuid() + act_tfn.out_file_short;

                    arch_file.set_err_msg(err_msg1, err_phaze == -1);
                    File.Move(act_tfn.real_file_path, arch_file.real_file_path);

                    source_files_list.RemoveAt(source_file_ind);
                    source_errors_list.Add(arch_file);

                    file_stat_item = new Fns311440NoteInfoIn_Stat(sess_guid, null, in_arch_311_mode);
                    file_stat_item.is_kvit_cb_type = true;
                    file_stat_item.tr_f_name = "";
                    file_stat_item.uv_kvit_fname = act_tfn.out_file_short;
                    file_stat_item.att_f_name = act_tfn.att_file_short;
                    file_stat_item.err_count = 1;
                    stat_in_files.Add(file_stat_item);
                    return true;
                }
                //если не сгенерен rt - разбираем файл
                phaze = 7;
                act_tfn._rt_db_reqs = new FnsDocRequistes(act_tfn.real_file_path);
                db_factory.read_file_specs(act_tfn._rt_db_reqs, false, false, null);
                if (act_tfn._rt_db_reqs.input_check_error != "")
                {
                    err_msg1 = act_tfn._rt_db_reqs.input_check_error;
                    RCFnsTempFile arch_file = new RCFnsTempFile(act_tfn);
                    arch_file.real_file_path = arch_tmp_dir + "\\";
                    arch_file.real_file_path += err_prefix_ + phaze.ToString() + Guid.NewGuid() + act_tfn.out_file_short;
                    arch_file.set_err_msg(err_msg1, err_phaze == -1);
                    File.Move(act_tfn.real_file_path, arch_file.real_file_path);

                    source_files_list.RemoveAt(source_file_ind);
                    source_errors_list.Add(arch_file);

                    file_stat_item = new Fns311440NoteInfoIn_Stat(sess_guid, null, in_arch_311_mode);
                    file_stat_item.is_kvit_cb_type = true;
                    file_stat_item.tr_f_name = "";
                    file_stat_item.uv_kvit_fname = act_tfn.out_file_short;
                    file_stat_item.att_f_name = act_tfn.att_file_short;
                    file_stat_item.err_count = 1;
                    stat_in_files.Add(file_stat_item);
                    return true;
                }
                // A kvit that came out of an outer archive gets transport data with an empty name,
                // carrying only the outer archive name.
                if (act_tfn.att_file_short != "")
                {
                    act_tfn._rt_db_reqs.tran_file_data = new FnsTranRequisites("");
                    act_tfn._rt_db_reqs.tran_file_data.svk_att_f_name = act_tfn.att_file_short;
                }


                act_tfn._rt_db_reqs._full_reserv_path = backup_in_uv_kvits(act_tfn.real_file_path, act_tfn._rt_db_reqs);
                //добавим в статданные! их немного(~18 событий в день)
                stat_kvit_item = new Fns311440NoteInfoIn_KvitStat(sess_guid);
                stat_kvit_item.att_f_name = act_tfn.att_file_short;
                stat_kvit_item.f_name = act_tfn.out_file_short;
                stat_kvit_item.kvit_result = act_tfn._rt_db_reqs.str_proc_res;
                stat_kvit_item.related_f_name = act_tfn._rt_db_reqs.root_doc_name;

                // As above, any status other than 0x0100 marks the kvit record as an error.
                if (act_tfn._rt_db_reqs.doc_status != 0x0100)
                { stat_kvit_item.is_error_kvit = true; }
                stat_in_cb_kvits.Add(stat_kvit_item);

                string info_msg = "";
                if (!db_factory.analyze_for_doubles_and_kvit_warnings(act_tfn._rt_db_reqs, out info_msg))
                {
                    Fns311440NoteInfoIn_WarnMsg s = new Fns311440NoteInfoIn_WarnMsg(info_msg, act_tfn.out_file_short, sess_guid);
                    s.att_f_name = act_tfn.att_file_short;
                    stat_warnings.Add(s);
                }

                //запись всего в бд
                db_factory.register_doc_file_db(act_tfn._rt_db_reqs, null);
                CbDocEvtParams doc_params = new CbDocEvtParams("", act_tfn.real_file_path, "", EDocIOType.DOC_IN, -1, 0, -1, -1, false);
                doc_params.set_transp_conv_path(act_tfn.att_file_short);
                _docs.Add(doc_params);
                source_file_ind++;
            }
            else
            {
                // A name that matches no 311 pattern fails at phase 0 and gets a statistics entry
                // of its own.
                phaze = 0;
                string err_msg1 = "Имя файла не распознано по регламенту 311-П:" + act_tfn.out_file_short;
                RCFnsTempFile arch_file = new RCFnsTempFile(act_tfn);
                arch_file.real_file_path = arch_tmp_dir + "\\";
                arch_file.real_file_path += err_prefix_ + phaze.ToString() + Guid.NewGuid() + act_tfn.out_file_short;
                arch_file.set_err_msg(err_msg1, err_phaze == -1);
                File.Move(act_tfn.real_file_path, arch_file.real_file_path);
                source_files_list.RemoveAt(source_file_ind);
                source_errors_list.Add(arch_file);

                file_stat_item = new Fns311440NoteInfoIn_Stat(sess_guid, null, in_arch_311_mode);
                file_stat_item.tr_f_name = act_tfn.out_file_short;
                file_stat_item.att_f_name = act_tfn.att_file_short;
                file_stat_item.err_count = 1;
                stat_in_files.Add(file_stat_item);
            }
            return true;
        }

        /// <summary>
        /// 440 counterpart of unpack_tran_tmp311, with the same queue and return contract. It adds
        /// an outer-file signature check, decryption and gzip phases for .vrb files, and an IZVTUB
        /// kvit branch.
        /// </summary>
        public bool unpack_tran_tmp440(RCSignaContext sign_context, RCSignaContact sign_contact, out List<CbDocEvtParams> _docs, RCWorkContext work_context)
        {
            Fns311440NoteInfoIn_KvitStat stat_kvit_item = null;
            Fns311440NoteInfoIn_Stat file_stat_item = null;
            int err_phaze = -1;//фаза, на которой ранее произошла ошибка (из имени файла); -1 - файл обрабатывается впервые
            _docs = new List<CbDocEvtParams>();
            string err_prefix_ = err_prefix(volume);
            if (source_file_ind >= source_files_list.Count)
                return false;
            RCFnsTempFile act_tfn = source_files_list[source_file_ind];
            //проверка и коррекция
            if (check_is_file_error_fns(act_tfn.real_file_path, out err_phaze, volume))
            {
                string new_name3 = act_tfn.out_file_short.Substring(44);
                string new_full_name3 = Path.Combine(Path.GetDirectoryName(act_tfn.real_file_path), new_name3);
                if (File.Exists(new_full_name3))
                {
                    source_files_list.RemoveAt(source_file_ind);
                    File.Delete(act_tfn.real_file_path);
                    new REvent(ELogLevel.UA_LOG_WARN, ELogType.UA_LOGT_USER, "В рабочей папке обработки конфликт имен файла :" + new_name3, "");
                    return true;
                }
                File.Move(act_tfn.real_file_path, new_full_name3);
                act_tfn.real_file_path = new_full_name3;
                act_tfn.out_file_short = new_name3;
            }

            int phaze = 1;
            string err_msg = "";

            // Phase 1 checks the signature of the incoming file itself. It runs for first attempts
            // (err_phaze -1) and retries from phase 0 or 1, in the 440 and plain SMEV modes only.
            if (err_phaze <= 1)//1 -проверка подписи
            {
                if (in_arch_440_mode == EFns440OptInArchSorting.FNS_IN_SORT_SMEV || in_arch_440_mode == EFns440OptInArchSorting.FNS_IN_SORT_440)
                {
                    if (!sign_context.check_file_KA_no_exc(out err_msg, act_tfn.real_file_path, act_tfn.real_file_path, sign_contact.get_s_conf_ptr()))
                    {
                        RCFnsTempFile arch_file = new RCFnsTempFile(act_tfn);
                        arch_file.real_file_path = arch_tmp_dir + "\\";
                        arch_file.real_file_path += err_prefix_ + phaze.ToString() + Guid.NewGuid() + act_tfn.out_file_short;

                        arch_file.set_err_msg(err_msg, err_phaze == -1);
                        File.Move(act_tfn.real_file_path, arch_file.real_file_path);

                        source_files_list.RemoveAt(source_file_ind);
                        source_errors_list.Add(arch_file);
                        // The statistics entry is created only on a first attempt, so a retry that
                        // fails again is not counted twice.
                        if (err_phaze == -1)
                        {
                            file_stat_item = new Fns311440NoteInfoIn_Stat(sess_guid, in_arch_440_mode, null);
                            if (act_tfn.out_file_short.ToUpper().IndexOf("IZVTUB") == 0)//квиток cb
                            {
                                file_stat_item.is_kvit_cb_type = true;
                                file_stat_item.tr_f_name = "";
                                file_stat_item.uv_kvit_fname = act_tfn.out_file_short;
                            }
                            else
                            {
                                file_stat_item.is_arch_fns_type = true;
                                file_stat_item.tr_f_name = act_tfn.out_file_short;
                            }
                            file_stat_item.att_f_name = act_tfn.att_file_short;
                            file_stat_item.err_count = 1;
                            stat_in_files.Add(file_stat_item);
                        }
                        return true;
                    }
                }
            }//if (err_phaze <= 1)
            // Resume path: every phase from the recorded one onwards is repeated, and each failure
            // moves the file to the errors without renaming it again. Retries from phase 2 skip
            // this branch and go back to the transport checks.
            if (err_phaze >= 3)//повторная обработка отдельного файла, начиная с фазы ошибки
            {
                string info_msg = "";
                // Decryption is repeated only when the earlier failure was at phase 3. A file from
                // phase 4 is assumed to be decrypted already.
                if (err_phaze == 3 && !sign_context.decrypt_file_no_exc(out info_msg, act_tfn.real_file_path, act_tfn.real_file_path, sign_contact))//3 - расшифровка
                {
                    act_tfn.set_err_msg(info_msg, false);
                    source_files_list.RemoveAt(source_file_ind);
                    source_errors_list.Add(act_tfn);
                    return true;
                }
                // A successful gunzip is followed by renaming the file to .xml, the same as for
                // first-pass files.
                if (err_phaze <= 4)//4 - распаковка gzip
                {
                    if (!RCRuleOperationGUNZIP.gzip_unpack_msg(act_tfn.real_file_path, act_tfn.real_file_path, ref info_msg))
                    {
                        act_tfn.set_err_msg(info_msg, false);
                        source_files_list.RemoveAt(source_file_ind);
                        source_errors_list.Add(act_tfn);
                        return true;
                    }

                    //после распаковки файл переименовывается в .xml
                    string tmp1 = System.IO.Path.GetFileNameWithoutExtension(act_tfn.out_file_short) + ".xml";
                    string f_nm_corrected = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(act_tfn.real_file_path), tmp1);
                    System.IO.File.Move(act_tfn.real_file_path, f_nm_corrected);
                    act_tfn.real_file_path = f_nm_corrected;
                    act_tfn.out_file_short = tmp1;
                }
                // Signature, duplicate and requisite checks repeat the phases 5 to 7 of the first
                // pass.
                if (err_phaze <= 5 && sign_context != null && !sign_context.check_file_KA_no_exc(out info_msg, act_tfn.real_file_path, act_tfn.real_file_path, sign_contact.get_s_conf_ptr()))
                {
                    act_tfn.set_err_msg(info_msg, false);
                    source_files_list.RemoveAt(source_file_ind);
                    source_errors_list.Add(act_tfn);
                    return true;
                }
                if (err_phaze <= 6)//6 - грубый дубликат
                {
                    db_factory.check_doc_for_dublies(act_tfn.real_file_path, out info_msg);
                    if (info_msg != "")
                    {
                        act_tfn.set_err_msg(info_msg, false);
                        source_files_list.RemoveAt(source_file_ind);
                        source_errors_list.Add(act_tfn);
                        return true;
                    }
                }
                act_tfn._rt_db_reqs = new FnsDocRequistes(act_tfn.real_file_path, in_arch_440_mode);
                db_factory.read_file_specs(act_tfn._rt_db_reqs, false, false, in_arch_440_mode);
                if (act_tfn._rt_db_reqs.input_check_error != "")
                {
                    info_msg = act_tfn._rt_db_reqs.input_check_error;
                    act_tfn.set_err_msg(info_msg, false);
                    source_files_list.RemoveAt(source_file_ind);
                    source_errors_list.Add(act_tfn);
                    return true;
                }
                // An IZVTUB kvit is backed up and counted; any doc_status other than 0x0100 flags
                // it as an error.
                if (act_tfn._rt_db_reqs.doc_type == EDocFoivType.DOC_TYPE_440_KVIT_IZVTUB)
                {
                    act_tfn._rt_db_reqs._full_reserv_path = backup_in_uv_kvits(act_tfn.real_file_path, act_tfn._rt_db_reqs);
                    stat_kvit_item = new Fns311440NoteInfoIn_KvitStat(sess_guid);
                    stat_kvit_item.f_name = act_tfn.out_file_short;
                    stat_kvit_item.kvit_result = act_tfn._rt_db_reqs.str_proc_res;
                    stat_kvit_item.related_f_name = act_tfn._rt_db_reqs.root_doc_name;
                    if (act_tfn._rt_db_reqs.doc_status != 0x0100)
                    { stat_kvit_item.is_error_kvit = true; }
                    stat_in_cb_kvits.Add(stat_kvit_item);
                }
                string info_msg1 = "";
                if (!db_factory.analyze_for_doubles_and_kvit_warnings(act_tfn._rt_db_reqs, out info_msg1))
                {
                    Fns311440NoteInfoIn_WarnMsg s = new Fns311440NoteInfoIn_WarnMsg(info_msg1, act_tfn.out_file_short, sess_guid);
                    stat_warnings.Add(s);
                }

                // An FNS kvit whose root document starts with "afn_" is counted as coming from
                // FNS; here the status must be 0x0400, or it is flagged as an error.
                if (act_tfn._rt_db_reqs.doc_type == EDocFoivType.DOC_TYPE_440_KVIT_FNS && act_tfn._rt_db_reqs.root_doc_name.ToLower().StartsWith("afn_"))
                {
                    act_tfn._rt_db_reqs._full_reserv_path = backup_in_uv_kvits(act_tfn.real_file_path, act_tfn._rt_db_reqs);
                    stat_kvit_item = new Fns311440NoteInfoIn_KvitStat(sess_guid);
                    stat_kvit_item.f_name = act_tfn.out_file_short;
                    stat_kvit_item.related_f_name = act_tfn._rt_db_reqs.root_doc_name;
                    stat_kvit_item.kvit_result = act_tfn._rt_db_reqs.str_proc_res;
                    stat_kvit_item.is_from_fns = true;
                    if (act_tfn._rt_db_reqs.doc_status != 0x0400)
                    { stat_kvit_item.is_error_kvit = true; }
                    stat_in_cb_kvits.Add(stat_kvit_item);
                }

                db_factory.register_doc_file_db(act_tfn._rt_db_reqs, null);
                CbDocEvtParams doc_params = new CbDocEvtParams("", act_tfn.real_file_path, "", EDocIOType.DOC_IN, -1, 0, -1, -1, false);
                doc_params.set_transp_conv_path(act_tfn.att_file_short);
                _docs.Add(doc_params);
                source_file_ind++;

                return true;
            }
            // Transport archives are recognised by their prefix, ignoring case: afn_, afd_, uns_,
            // fns1 or fns2.
            if (act_tfn.out_file_short.ToLower().IndexOf("afn_") == 0 || act_tfn.out_file_short.ToLower().IndexOf("afd_") == 0 ||
                act_tfn.out_file_short.ToLower().IndexOf("uns_") == 0 || act_tfn.out_file_short.ToLower().StartsWith("fns1") ||
                act_tfn.out_file_short.ToLower().StartsWith("fns2"))//vrb из фнс 
            {

                phaze = 2;

                // The size is read before the archive is moved to backup.
                long tmp_file_size = new System.IO.FileInfo(act_tfn.real_file_path).Length;

                FnsTranRequisites transp_reqs = new FnsTranRequisites(act_tfn.out_file_short);
                transp_reqs.smev_client_id = act_tfn.cba_xml_client_id;
                transp_reqs.smev_zapros_id = act_tfn.cba_xml_zapros_id;
                transp_reqs.svk_att_f_name = act_tfn.att_file_short;
                transp_reqs.smev_query_time = act_tfn.smev_query_time;

                //отсеиваем повторы транспортных архивов(если не current_rule_is_temporary)
                if (err_phaze == -1 && work_context.get_rule_is_temporary() == false)
                {
                    string err_msg1 = "";
                    // A transport archive already seen is refused at phase 2. This runs only on
                    // first attempts and for rules that are not temporary.
                    if (!db_factory.analyze_for_doubles_transp_files(transp_reqs, out err_msg1))
                    {
                        string err_msg2 = "Ошибка обработки транспортного файла " + Path.GetFileName(act_tfn.out_file_short) + ": " + err_msg1;
                        RCFnsTempFile arch_file = new RCFnsTempFile(act_tfn);
                        arch_file.real_file_path = arch_tmp_dir + "\\";
                        arch_file.real_file_path += err_prefix_ + phaze.ToString() + Guid.NewGuid() + act_tfn.out_file_short;

                        arch_file.set_err_msg(err_msg2, true);
                        File.Move(act_tfn.real_file_path, arch_file.real_file_path);

                        source_files_list.RemoveAt(source_file_ind);
                        source_errors_list.Add(arch_file);

                        file_stat_item = new Fns311440NoteInfoIn_Stat(sess_guid, in_arch_440_mode, null);
                        {//arch
                            file_stat_item.is_arch_fns_type = true;
                            file_stat_item.tr_f_name = act_tfn.out_file_short;
                        }
                        file_stat_item.att_f_name = act_tfn.att_file_short;
                        file_stat_item.err_count = 1;
                        stat_in_files.Add(file_stat_item);
                        return true;
                    }
                }//if (work_context.get_rule_is_temporary() == false)
                List<RCFnsTempFile> _new_arch_files = new List<RCFnsTempFile>();
                int arch_f_count = -1;
                CRMyArj m_ex = null;
                try
                {
                    // 440 archives are always opened with the default format of CRMyArj.
                    m_ex = new CRMyArj(act_tfn.real_file_path, true);
                    List<string> arch_f;
                    m_ex.get_f_names(out arch_f, true);
                    if (arch_f.Count == 0)
                        throw new System.Exception("архив не содержит файлов");
                    arch_f_count = arch_f.Count;
                    for (int t = 0; t < arch_f.Count; t++)
                    {
                        RCFnsTempFile arch_file = new RCFnsTempFile(act_tfn);
                        arch_file.trasn_file_short = act_tfn.out_file_short;
                        arch_file.out_file_short = arch_f[t];
                        arch_file.real_file_path = arch_tmp_dir + "\\";
                        //защита от перетирания папки
                        arch_file.real_file_path += (arch_f[t]);
                        // The collision test covers both the .vrb name and the later .xml name,
                        // because a decrypted .vrb file is renamed to .xml in this folder.
                        if ((File.Exists(arch_tmp_dir + "\\" + Path.GetFileNameWithoutExtension(arch_f[t]) + ".xml")) ||
                            (File.Exists(arch_tmp_dir + "\\" + Path.GetFileNameWithoutExtension(arch_f[t]) + ".vrb")))
                        {
                            string aa = arch_tmp_dir + "\\" + base_utils.create_file_guid();
                            Directory.CreateDirectory(aa);
                            arch_file.real_file_path = aa + "\\" + arch_f[t];
                        }
                        check_path_in_tmp_dir(arch_file.real_file_path);
                        m_ex.extract_file_by_num(t, arch_file.real_file_path);
                        _new_arch_files.Add(arch_file);
                    }
                    m_ex.dispose();
                }
                catch (Exception ex)
                {
                    string err_msg1 = "Ошибка разархивации файла " + Path.GetFileName(act_tfn.out_file_short) + ": " + ex.Message;
                    RCFnsTempFile arch_file = new RCFnsTempFile(act_tfn);
                    arch_file.real_file_path = arch_tmp_dir + "\\";
                    arch_file.real_file_path += err_prefix_ + phaze.ToString() + Guid.NewGuid() + act_tfn.out_file_short;

                    arch_file.set_err_msg(err_msg1, err_phaze == -1);
                    if (m_ex != null)
                        m_ex.dispose();
                    File.Move(act_tfn.real_file_path, arch_file.real_file_path);

                    source_files_list.RemoveAt(source_file_ind);
                    source_errors_list.Add(arch_file);

                    file_stat_item = new Fns311440NoteInfoIn_Stat(sess_guid, in_arch_440_mode, null);
                    {//arch
                        file_stat_item.is_arch_fns_type = true;
                        file_stat_item.tr_f_name = act_tfn.out_file_short;
                    }
                    file_stat_item.att_f_name = act_tfn.att_file_short;
                    file_stat_item.err_count = 1;
                    stat_in_files.Add(file_stat_item);
                    return true;
                }

                // A fully extracted archive is backed up or deleted and removed from the queue
                // before its files are checked.
                transp_reqs.full_reserv_path = backup_and_move_in_arch_files(act_tfn.real_file_path);
                source_files_list.RemoveAt(source_file_ind);

                // The statistics entry is made only after unpacking succeeds; the unpack failure
                // above makes its own entry.
                file_stat_item = new Fns311440NoteInfoIn_Stat(sess_guid, in_arch_440_mode, null);
                {//arch
                    file_stat_item.is_arch_fns_type = true;
                    file_stat_item.tr_f_name = act_tfn.out_file_short;
                }
                file_stat_item.att_f_name = act_tfn.att_file_short;
                if (arch_f_count != -1)
                    file_stat_item.arch_list_f_count = arch_f_count;

                for (int t = 0; t < _new_arch_files.Count; t++)
                {
                    string err_msg1 = "";
                    bool need_decr = false; 
                    // Only .vrb entries are decrypted, and not those whose names start with kwtfcb
                    // or dsb.
                    if ((_new_arch_files[t].out_file_short.ToLower().IndexOf("kwtfcb") != 0) &&
                        (_new_arch_files[t].out_file_short.ToLower().IndexOf("dsb") != 0) &&
                        (Path.GetExtension(_new_arch_files[t].out_file_short).ToLower() == ".vrb"))
                        need_decr = true;
                    // In the 403 and 6952 modes nothing is decrypted, even for .vrb entries.
                    if ((in_arch_440_mode == EFns440OptInArchSorting.FNS_IN_SORT_SMEV_403) || 
                        ((in_arch_440_mode == EFns440OptInArchSorting.FNS_IN_SORT_SMEV_6952)))
                        need_decr = false;
                    if (need_decr)
                    {
                        phaze = 3;
                        // Decryption (phase 3) and gunzip (phase 4) rewrite the file in place
                        // before the name is changed.
                        if (!sign_context.decrypt_file_no_exc(out err_msg1, _new_arch_files[t].real_file_path, _new_arch_files[t].real_file_path, sign_contact))
                        {

                            RCFnsTempFile arch_file = new RCFnsTempFile(_new_arch_files[t]);
                            arch_file.real_file_path = arch_tmp_dir + "\\";
                            arch_file.real_file_path += err_prefix_ + phaze.ToString() + Guid.NewGuid() + _new_arch_files[t].out_file_short;

                            arch_file.set_err_msg(err_msg1, err_phaze <= 2);
                            File.Move(_new_arch_files[t].real_file_path, arch_file.real_file_path);
                            _new_arch_files.RemoveAt(t);
                            t--;
                            source_errors_list.Add(arch_file);
                            file_stat_item.err_count++;
                            continue;
                        }
                        phaze = 4;
                        if (!RCRuleOperationGUNZIP.gzip_unpack_msg(_new_arch_files[t].real_file_path, _new_arch_files[t].real_file_path, ref err_msg1))
                        {
                            RCFnsTempFile arch_file = new RCFnsTempFile(_new_arch_files[t]);
                            arch_file.real_file_path = arch_tmp_dir + "\\";
                            arch_file.real_file_path += err_prefix_ + phaze.ToString() + Guid.NewGuid() + _new_arch_files[t].out_file_short;

                            arch_file.set_err_msg(err_msg1, err_phaze <= 2);
                            File.Move(_new_arch_files[t].real_file_path, arch_file.real_file_path);
                            _new_arch_files.RemoveAt(t);
                            t--;
                            source_errors_list.Add(arch_file);
                            file_stat_item.err_count++;
                            continue;
                        }
                        //корректировка имени
                        _new_arch_files[t].out_file_short = System.IO.Path.GetFileNameWithoutExtension(_new_arch_files[t].out_file_short) + ".xml";
                        // The decoded file is renamed to .xml, so later phases, registration and
                        // result copying use that name.
                        string new_ffn_ = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(_new_arch_files[t].real_file_path), _new_arch_files[t].out_file_short);
                        System.IO.File.Move(_new_arch_files[t].real_file_path, new_ffn_);
                        _new_arch_files[t].real_file_path = new_ffn_;
                    }//if (need_decr)

                    phaze = 5;
                    // The signature of each inner file is checked only in the 440 and plain SMEV
                    // modes, and the 403 and 6952 archives skip it.
                    if (((in_arch_440_mode == EFns440OptInArchSorting.FNS_IN_SORT_440) || (in_arch_440_mode == EFns440OptInArchSorting.FNS_IN_SORT_SMEV)) &&
                        !sign_context.check_file_KA_no_exc(out err_msg1, _new_arch_files[t].real_file_path, _new_arch_files[t].real_file_path, sign_contact.get_s_conf_ptr()))
                    {
                        RCFnsTempFile arch_file = new RCFnsTempFile(_new_arch_files[t]);
                        arch_file.real_file_path = arch_tmp_dir + "\\";
                        arch_file.real_file_path += err_prefix_ + phaze.ToString() + Guid.NewGuid() + _new_arch_files[t].out_file_short;

                        arch_file.set_err_msg(err_msg1, err_phaze <= 2);
                        File.Move(_new_arch_files[t].real_file_path, arch_file.real_file_path);
                        _new_arch_files.RemoveAt(t);
                        t--;
                        source_errors_list.Add(arch_file);
                        file_stat_item.err_count++;
                        continue;
                    }
                    //провверки после закачки
                    phaze = 6;
                    // A duplicate drops the file from the batch; the else branch below replaces
                    // the continue used by the other phases.
                    db_factory.check_doc_for_dublies(_new_arch_files[t].real_file_path, out err_msg1);
                    if (err_msg1 != "")
                    {
                        RCFnsTempFile arch_file = new RCFnsTempFile(_new_arch_files[t]);
                        arch_file.real_file_path = arch_tmp_dir + "\\";
                        arch_file.real_file_path += err_prefix_ + phaze.ToString() + Guid.NewGuid() + _new_arch_files[t].out_file_short;

                        arch_file.set_err_msg(err_msg1, err_phaze <= 2);
                        File.Move(_new_arch_files[t].real_file_path, arch_file.real_file_path);
                        _new_arch_files.RemoveAt(t);
                        t--;
                        source_errors_list.Add(arch_file);
                        file_stat_item.err_count++;
                    }
                    else
                    {
                        // Requisites are parsed with the 440 mode, so the parser can tell SMEV
                        // variants apart.
                        phaze = 7;
                        _new_arch_files[t]._rt_db_reqs = new FnsDocRequistes(_new_arch_files[t].real_file_path, in_arch_440_mode);
                        db_factory.read_file_specs(_new_arch_files[t]._rt_db_reqs, false, false, in_arch_440_mode);
                        if (_new_arch_files[t]._rt_db_reqs.input_check_error != "")
                        {
                            err_msg1 = _new_arch_files[t]._rt_db_reqs.input_check_error;
                            RCFnsTempFile arch_file = new RCFnsTempFile(_new_arch_files[t]);
                            arch_file.real_file_path = arch_tmp_dir + "\\";
                            arch_file.real_file_path += (err_prefix_ + phaze.ToString() + Guid.NewGuid() + _new_arch_files[t].out_file_short);

                            arch_file.set_err_msg(err_msg1, err_phaze <= 2);
                            File.Move(_new_arch_files[t].real_file_path, arch_file.real_file_path);
                            _new_arch_files.RemoveAt(t);
                            t--;
                            source_errors_list.Add(arch_file);
                            file_stat_item.err_count++;
                            continue;
                        }
                    }
                }//foreach

                if (_new_arch_files.Count > 0)
                {
                    db_factory.register_tr_file_db(transp_reqs);
                    transp_reqs.file_count = _new_arch_files.Count;

                    //добавим в список
                    //вставка в обратном порядке - порядок файлов сохраняется
                    for (int i = _new_arch_files.Count - 1; i >= 0; i--)
                    {
                        _new_arch_files[i]._rt_db_reqs.tran_file_data = new FnsTranRequisites(transp_reqs);

                        if (err_phaze == -1 && work_context.get_rule_is_temporary() == false)
                            _new_arch_files[i]._arch_stat_rt_idx = stat_in_files.Count;

                        source_files_list.Insert(source_file_ind, _new_arch_files[i]);
                        CbDocEvtParams doc_params = new CbDocEvtParams("", _new_arch_files[i].real_file_path, _new_arch_files[i].trasn_file_short, EDocIOType.DOC_IN, tmp_file_size, 0, -1, -1, false);
                        doc_params.set_transp_conv_path(_new_arch_files[i].att_file_short);
                        doc_params.conv_file_capacity = arch_f_count;
                        _docs.Add(doc_params);
                    }
                    source_file_ind += _new_arch_files.Count;

                    for (int i = 0; i < _new_arch_files.Count; i++)
                    {
                        string info_msg = "";
                        if (!db_factory.analyze_for_doubles_and_kvit_warnings(_new_arch_files[i]._rt_db_reqs, out info_msg))
                        {
                            Fns311440NoteInfoIn_WarnMsg s = new Fns311440NoteInfoIn_WarnMsg(info_msg, _new_arch_files[i].out_file_short, sess_guid);
                            s.att_f_name = transp_reqs.svk_att_f_name;
                            s.tr_f_name = transp_reqs.short_f_name;
                            stat_warnings.Add(s);
                            file_stat_item.warn_count++;
                        }

                        // FNS kvits that refer to an afn_ document are backed up and counted
                        // inside the transport loop; here the outer name recorded is the transport
                        // file's name.
                        if (_new_arch_files[i]._rt_db_reqs.doc_type == EDocFoivType.DOC_TYPE_440_KVIT_FNS && _new_arch_files[i]._rt_db_reqs.root_doc_name.ToLower().StartsWith("afn_"))
                        {
                            _new_arch_files[i]._rt_db_reqs._full_reserv_path = backup_in_uv_kvits(_new_arch_files[i].real_file_path, _new_arch_files[i]._rt_db_reqs);
                            stat_kvit_item = new Fns311440NoteInfoIn_KvitStat(sess_guid);
                            stat_kvit_item.att_f_name = act_tfn.out_file_short;
                            stat_kvit_item.f_name = _new_arch_files[i].out_file_short;
                            stat_kvit_item.related_f_name = _new_arch_files[i]._rt_db_reqs.root_doc_name;
                            stat_kvit_item.kvit_result = _new_arch_files[i]._rt_db_reqs.str_proc_res;
                            if (_new_arch_files[i]._rt_db_reqs.root_doc_name.ToLower().StartsWith("afn_"))
                            {
                                stat_kvit_item.is_from_fns = true;
                            }
                            if (_new_arch_files[i]._rt_db_reqs.doc_status != 0x0400)
                            { stat_kvit_item.is_error_kvit = true; }
                            stat_in_cb_kvits.Add(stat_kvit_item);
                        }

                        db_factory.register_doc_file_db(_new_arch_files[i]._rt_db_reqs, null);
                        // DOC and NOTIFICATION types are counted as ED documents; every other type
                        // is counted as SD.
                        if (_new_arch_files[i]._rt_db_reqs.doc_type == EDocFoivType.DOC_TYPE_440_DOC ||
                            _new_arch_files[i]._rt_db_reqs.doc_type == EDocFoivType.DOC_TYPE_440_NOTIFICATION)
                        {
                            file_stat_item.add_ed_doc(_new_arch_files[i]._rt_db_reqs.short_file_name, _new_arch_files[i]._rt_db_reqs.get_db_id());
                        }
                        else
                        {
                            file_stat_item.add_sd_doc(_new_arch_files[i]._rt_db_reqs.short_file_name, _new_arch_files[i]._rt_db_reqs.get_db_id());
                        }
                    }
                    file_stat_item.on_end_add_docs();

                    // As in the 311 path, the ids are saved only when both are present and tr_id
                    // is positive.
                    if (transp_reqs.smev_client_id != "" && transp_reqs.smev_zapros_id != "" && transp_reqs.tr_id > 0)
                    {
                        db_factory.save_client_id_zapr_id(transp_reqs.tr_id, transp_reqs.smev_client_id, transp_reqs.smev_zapros_id, transp_reqs.smev_message_id, "",
                            transp_reqs.smev_query_time, false);
                    }//if (transp_reqs.smev_client_id != "" && transp_reqs.smev_zapros_id != "" && transp_reqs.tr_id > 0)
                }//if (_new_arch_files.Count > 0)
                stat_in_files.Add(file_stat_item);
            }//440-архив-фнс
            else if (act_tfn.out_file_short.ToLower().IndexOf("izvtub_") == 0)
            {

                // A standalone IZVTUB kvit needs no unpacking or signature check, so it starts at
                // the duplicate phase 6.
                string err_msg1 = "";
                phaze = 6;
                db_factory.check_doc_for_dublies(act_tfn.real_file_path, out err_msg1);
                if (err_msg1 != "")
                {
                    RCFnsTempFile arch_file = new RCFnsTempFile(act_tfn);
                    arch_file.real_file_path = arch_tmp_dir + "\\";
                    arch_file.real_file_path += err_prefix_ + phaze.ToString() + Guid.NewGuid() + act_tfn.out_file_short;

                    arch_file.set_err_msg(err_msg1, err_phaze == -1);
                    File.Move(act_tfn.real_file_path, arch_file.real_file_path);

                    source_files_list.RemoveAt(source_file_ind);
                    source_errors_list.Add(arch_file);

                    file_stat_item = new Fns311440NoteInfoIn_Stat(sess_guid, in_arch_440_mode, null);
                    file_stat_item.is_kvit_cb_type = true;
                    file_stat_item.tr_f_name = "";
                    file_stat_item.uv_kvit_fname = act_tfn.out_file_short;
                    file_stat_item.att_f_name = act_tfn.att_file_short;
                    file_stat_item.err_count = 1;
                    stat_in_files.Add(file_stat_item);
                    return true;
                }
                //если не сгенерен rt - разбираем файл
                phaze = 7;
                act_tfn._rt_db_reqs = new FnsDocRequistes(act_tfn.real_file_path, in_arch_440_mode);
                db_factory.read_file_specs(act_tfn._rt_db_reqs, false, false, in_arch_440_mode);
                if (act_tfn._rt_db_reqs.input_check_error != "")
                {
                    err_msg1 = act_tfn._rt_db_reqs.input_check_error;
                    RCFnsTempFile arch_file = new RCFnsTempFile(act_tfn);
                    arch_file.real_file_path = arch_tmp_dir + "\\";
                    arch_file.real_file_path += err_prefix_ + phaze.ToString() + Guid.NewGuid() + act_tfn.out_file_short;
                    arch_file.set_err_msg(err_msg1, err_phaze == -1);
                    File.Move(act_tfn.real_file_path, arch_file.real_file_path);
                    source_files_list.RemoveAt(source_file_ind);
                    source_errors_list.Add(arch_file);

                    file_stat_item = new Fns311440NoteInfoIn_Stat(sess_guid, in_arch_440_mode, null);
                    file_stat_item.is_kvit_cb_type = true;
                    file_stat_item.tr_f_name = "";
                    file_stat_item.uv_kvit_fname = act_tfn.out_file_short;
                    file_stat_item.att_f_name = act_tfn.att_file_short;
                    file_stat_item.err_count = 1;
                    stat_in_files.Add(file_stat_item);
                    return true;
                }
                if (act_tfn.att_file_short != "")
                {
                    act_tfn._rt_db_reqs.tran_file_data = new FnsTranRequisites("");
                    act_tfn._rt_db_reqs.tran_file_data.svk_att_f_name = act_tfn.att_file_short;
                }

                // The kvit is copied to the kvit backup before warnings and statistics are
                // recorded and before it is registered.
                act_tfn._rt_db_reqs._full_reserv_path = backup_in_uv_kvits(act_tfn.real_file_path, act_tfn._rt_db_reqs);
                //добавим в статданные! их немного(~18 событий в день)
                string info_msg = "";
                if (!db_factory.analyze_for_doubles_and_kvit_warnings(act_tfn._rt_db_reqs, out info_msg))
                {
                    Fns311440NoteInfoIn_WarnMsg s = new Fns311440NoteInfoIn_WarnMsg(info_msg, act_tfn.out_file_short, sess_guid);
                    s.att_f_name = act_tfn.att_file_short;
                    stat_warnings.Add(s);
                }
                stat_kvit_item = new Fns311440NoteInfoIn_KvitStat(sess_guid);
                stat_kvit_item.f_name = act_tfn.out_file_short;
                stat_kvit_item.kvit_result = act_tfn._rt_db_reqs.str_proc_res;
                stat_kvit_item.related_f_name = act_tfn._rt_db_reqs.root_doc_name;
                stat_kvit_item.att_f_name = act_tfn.att_file_short;
                // Any doc_status other than 0x0100 flags the kvit record as an error.
                if (act_tfn._rt_db_reqs.doc_status != 0x0100)
                { stat_kvit_item.is_error_kvit = true; }
                stat_in_cb_kvits.Add(stat_kvit_item);
                //запись всего в бд
                db_factory.register_doc_file_db(act_tfn._rt_db_reqs, null);
                CbDocEvtParams doc_params = new CbDocEvtParams("", act_tfn.real_file_path, "", EDocIOType.DOC_IN, -1, 0, -1, -1, false);
                doc_params.set_transp_conv_path(act_tfn.att_file_short);
                _docs.Add(doc_params);
                source_file_ind++;
            }
            else
            {
                // A name that matches no 440 pattern fails at phase 0.
                phaze = 0;
                string err_msg1 = "Имя файла не распознано по регламенту 440-П:" + act_tfn.out_file_short;
                RCFnsTempFile arch_file = new RCFnsTempFile(act_tfn);
                arch_file.real_file_path = arch_tmp_dir + "\\";
                arch_file.real_file_path += err_prefix_ + phaze.ToString() + Guid.NewGuid() + act_tfn.out_file_short;
                arch_file.set_err_msg(err_msg1, err_phaze == -1);
                File.Move(act_tfn.real_file_path, arch_file.real_file_path);
                source_files_list.RemoveAt(source_file_ind);
                source_errors_list.Add(arch_file);

                file_stat_item = new Fns311440NoteInfoIn_Stat(sess_guid, in_arch_440_mode, null);
                file_stat_item.tr_f_name = act_tfn.out_file_short;
                file_stat_item.att_f_name = act_tfn.att_file_short;
                file_stat_item.err_count = 1;
                stat_in_files.Add(file_stat_item);

            }
            return true;
        }

        #endregion

        //возможность внести какие-либо правки в бд, перед регистрацией обработанного файла
        public void fix_db_changes()
        {
        }

        //выдать пути для регистриуемых файлов
        public bool get_next_file_to_result(out string path_to_copy, out string err_msg, out FnsDocRequistes db_reqs, out int res_f_index)
        {
            // Hands out the queue items in order, starting from the front, through a cursor of its
            // own. res_f_index is the position that process_file_copy_error expects back. It
            // returns false once every item has been handed out.
            res_f_index = 0;
            db_reqs = null;
            err_msg = "";
            path_to_copy = "";
            // The index stays valid only while the queue is not changed between this call and
            // process_file_copy_error. That method also compares the path before acting.
            if (result_file_ind >= source_files_list.Count)
                return false;
            path_to_copy = source_files_list[result_file_ind].real_file_path;
            db_reqs = source_files_list[result_file_ind]._rt_db_reqs;
            res_f_index = result_file_ind;
            result_file_ind++;
            return true;
        }

        public void flush_note_stat_data()
        {
            // Warnings are turned into log events, and then all the session lists go to the global
            // aggregator for the current volume. If no aggregator exists this step is skipped, but
            // the summary can still be sent.
            if (TrGlobal.Fns311440StatNotesAgregator != null)
            {
                for (int t = 0; t < stat_warnings.Count; t++)
                    stat_warnings[t].generate_log_events();
                if (volume == EFnsVolumeType.FNS_VOLUME_311)
                    TrGlobal.Fns311440StatNotesAgregator.add_311_in_stat_data(stat_in_files, stat_in_cb_kvits, stat_warnings, notify_in_summary != null);
                if (volume == EFnsVolumeType.FNS_VOLUME_440)
                    TrGlobal.Fns311440StatNotesAgregator.add_440_in_stat_data(stat_in_files, stat_in_cb_kvits, stat_warnings, notify_in_summary != null);
            }
            //оправка итогового уведомления
            RCSmtpNoterConfig smtp_noter_conf = new RCLocalDbConfig(this.db_conn).get_current_smtp_noter_config();
            // The summary goes out only when set_notify_list found a summary notification with a
            // zero delay.
            if (notify_in_summary != null)
                ((notify_in_summary as RCNotifyFnsBase311440)).try_send_incoming_stat_notifyes(stat_in_files, stat_in_cb_kvits, stat_warnings, smtp_noter_conf);
        }

        //обработка ошибки копирования зарегистрированного файла
        public void process_file_copy_error(string err_msg, string file_full_f_path, int result_file_idx, RCWorkContext wc, RCFileRecoverer fr, out REventRuleFileErrorFns440In evt_error)
        {
            // Called when a registered file could not be copied to its result folder. It does
            // nothing if the index is out of range or now points to another file.
            RCSmtpNoterConfig smtp_noter_conf = new RCLocalDbConfig(this.db_conn).get_current_smtp_noter_config();
            evt_error = null;
            if (result_file_idx >= source_files_list.Count)
                return;
            string err_prefix_ = err_prefix(volume);
            int phaze = 7;
            RCFnsTempFile arch_file = source_files_list[result_file_idx];
            // The path comparison guards against a queue that changed after
            // get_next_file_to_result returned this index.
            if(arch_file.real_file_path != file_full_f_path)
                return;

            // A file that came from a counted transport archive is removed from that archive's
            // statistics entry through the stored index.
            if ((stat_in_files.Count > arch_file._arch_stat_rt_idx) && (arch_file._arch_stat_rt_idx >= 0))
                stat_in_files[arch_file._arch_stat_rt_idx].exclude_file_from(file_full_f_path, db_conn, volume);
            else
            {//файл идет отдельно - т.е. ошибка распознования кбвиткаи или нона файла - но не информационного сообщения по приёму файла от фнс
                // A file without a valid statistics index was processed on its own, for example a
                // kvit. A matching kvit record (by file name) gets a warning, the event is built,
                // and the method returns without renaming the file or sending notifications.
                string b = Path.GetFileName(file_full_f_path);

                Fns311440NoteInfoIn_KvitStat stat_kvit_i = null;
                for (int t = 0; t < stat_in_cb_kvits.Count; t++)
                {
                    if (stat_in_cb_kvits[t].f_name == b)
                        stat_kvit_i = stat_in_cb_kvits[t];
                }
                if (stat_kvit_i != null)
                {
                    Fns311440NoteInfoIn_WarnMsg s = new Fns311440NoteInfoIn_WarnMsg(err_msg, b, sess_guid);
                    s.att_f_name = stat_kvit_i.att_f_name;
                    stat_warnings.Add(s);
                }
                evt_error = new REventRuleFileErrorFns440In(fr, wc, err_msg);
                evt_error.set_postfix(" ошибка обработки " + b);
                evt_error.add_err_file_info(Path.GetFileName(file_full_f_path), false, err_msg);
                if (in_arch_440_mode == EFns440OptInArchSorting.FNS_IN_SORT_SMEV)
                    evt_error.set_is_smev();
                return;
            }
            // A file from an archive is renamed with the phase 7 error prefix in the work folder,
            // so it can be retried later from the requisite phase.
            RCFnsTempFile arch_file_new = new RCFnsTempFile(arch_file);
            arch_file_new.real_file_path = arch_tmp_dir + "\\";
            arch_file_new.real_file_path += err_prefix_ + phaze.ToString() + Guid.NewGuid() + arch_file.out_file_short;
            arch_file_new.set_err_msg(err_msg, true);
            File.Move(arch_file.real_file_path, arch_file_new.real_file_path);

            // Builds the event text from the file name and where it came from. Example: outer
            // "A.zip", transport "B.arj", file "c.xml" gives "Ошибка обработки вх. файла c.xml из
            // A.zip/B.arj:" followed by the message.
            string tmp_str, src_desc;
            tmp_str = "Ошибка обработки вх. файла " + arch_file_new.out_file_short;
            src_desc = "";
            if (arch_file_new.trasn_file_short != "")
                src_desc = arch_file_new.trasn_file_short;
            if (arch_file_new.att_file_short != "")
            {
                if (src_desc.Trim() != "")
                    src_desc = arch_file_new.att_file_short + "/" + src_desc;
                else
                    src_desc = arch_file_new.att_file_short;
            }
            if (src_desc != "")
                tmp_str = tmp_str + " из " + src_desc;
            tmp_str += ":\r\n";
            tmp_str += arch_file_new.err_msg;

            // With need_db_backup the event carries the renamed file path, with the folder of the
            // outer archive, or the source folder if there is no outer archive. Without it only
            // text and a postfix are set.
            if (arch_file_new.need_db_backup)
            {
                evt_error = new REventRuleFileErrorFns440In(fr, wc, tmp_str, arch_file_new.real_file_path);
                if (arch_file_new.att_file_full == "")
                    evt_error.set_fns_mode(arch_file_new.source_file_dir);
                else
                    evt_error.set_fns_mode(Path.GetDirectoryName(arch_file_new.att_file_full));
                if (in_arch_440_mode == EFns440OptInArchSorting.FNS_IN_SORT_SMEV)
                    evt_error.set_is_smev();
                evt_error.add_err_file_info(arch_file_new.out_file_short, false, arch_file_new.err_msg);
            }
            else
            {
                evt_error = new REventRuleFileErrorFns440In(fr, wc, tmp_str);
                evt_error.set_postfix(" ошибка обработки " + arch_file_new.out_file_short);
                evt_error.add_err_file_info(arch_file_new.out_file_short, false, arch_file_new.err_msg);
                if (in_arch_440_mode == EFns440OptInArchSorting.FNS_IN_SORT_SMEV)
                    evt_error.set_is_smev();
            }

            //уведомления
            List<string> tmp_list_for_notify = new List<string>();
            List<string> tmp_list_for_notify2 = new List<string>();
            {
                // The notification text gets a prefix naming the file unless the message already
                // contains the file name (ignoring case).
                string tmp_s = arch_file_new.err_msg;
                if (tmp_s.ToUpper().IndexOf(arch_file_new.out_file_short.ToUpper()) == -1)
                    tmp_s = "Ошибка обработки " + arch_file_new.out_file_short + ": " + tmp_s;
                tmp_list_for_notify.Add(tmp_s);
                tmp_list_for_notify2.Add(arch_file_new.out_file_short);
            }

            // Each error notification gets one message; the SMEV flag passed is true only for 440
            // in the plain SMEV mode.
            for (int p = 0; p < notifyes.Count; p++)
            {
                if (volume == EFnsVolumeType.FNS_VOLUME_440)
                {
                    RCNotifyFns440 j_l = notifyes[p] as RCNotifyFns440;
                    if (j_l != null)
                        j_l.try_send_notify_on_error_packet(tmp_list_for_notify, arch_file_new.att_file_short, arch_file_new.trasn_file_short, smtp_noter_conf, tmp_list_for_notify2, in_arch_440_mode == EFns440OptInArchSorting.FNS_IN_SORT_SMEV);
                }
                if (volume == EFnsVolumeType.FNS_VOLUME_311)
                {
                    RCNotifyFns311 j_l = notifyes[p] as RCNotifyFns311;
                    if (j_l != null)
                        j_l.try_send_notify_on_error_packet(tmp_list_for_notify, arch_file_new.att_file_short, arch_file_new.trasn_file_short, smtp_noter_conf, tmp_list_for_notify2, false);
                }
            }
        }

        public void get_runtime_errors(RCWorkContext wc, RCFileRecoverer fr, out List<REventRuleFileErrorFns440In> _errors)
        {
            // Builds error events at the end of a session in two passes. First, inputs from
            // source_ids that have no item left in the queue get one grouped event each. Then
            // every remaining failed item that is not marked is_ok gets an event of its own.
            // Matching notifications are sent along the way.
            RCSmtpNoterConfig smtp_noter_conf = new RCLocalDbConfig(this.db_conn).get_current_smtp_noter_config();
            _errors = new List<REventRuleFileErrorFns440In>();

            for (int i = 0; i < source_ids.Count; i++)
            {
                int source_id = source_ids[i];
                bool found = false;
                // An input counts as fully failed only if none of its items are left in
                // source_files_list.
                for (int j = 0; j < source_files_list.Count; j++)
                {
                    if (source_files_list[j]._input_id == source_id)
                    {
                        found = true;
                        break;
                    }
                }
                if (!found)
                {
                    {
                        List<string> tmp_list_for_notify = new List<string>();
                        List<string> tmp_list_for_notify2 = new List<string>();
                        string att_f_name;
                        att_f_name = "";
                        List<string> files_list = new List<string>();
                        List<string> err_text_list = new List<string>();
                        List<string> tranc_list = new List<string>();

                        string err_msg = "";
                        string _arch_attempt_fname = "";
                        int errc = 0;
                        // Walking backwards lets RemoveAt run without skipping entries. It also
                        // leaves err_msg and the archive path taken from the earliest matching
                        // error. Every matching entry is removed, even if no event is made from it
                        // below.
                        for (int j = source_errors_list.Count - 1; j >= 0; j--)
                        {
                            if (source_errors_list[j]._input_id == source_id)
                            {
                                errc++;
                                err_msg = source_errors_list[j].err_msg;
                                if (err_msg.ToUpper().IndexOf(source_errors_list[j].out_file_short.ToUpper()) == -1)
                                    err_msg = "Ошибка обработки " + source_errors_list[j].out_file_short + ": " + err_msg;

                                _arch_attempt_fname = source_errors_list[j].att_file_full;
                                tmp_list_for_notify.Add(err_msg);
                                att_f_name = source_errors_list[j].trasn_file_short;
                                tmp_list_for_notify2.Add(source_errors_list[j].out_file_short);
                                files_list.Add(source_errors_list[j].out_file_short);
                                err_text_list.Add(source_errors_list[j].err_msg);
                                tranc_list.Add(source_errors_list[j].trasn_file_short);
                                source_errors_list.RemoveAt(j);
                            }
                        }
                        //засылка уведомления об ошибках
                        if ((err_msg != "") && (_arch_attempt_fname != ""))
                        {
                            // A grouped event is made only when there is a message and the outer
                            // archive path is known.
                            for (int p = 0; p < notifyes.Count; p++)
                            {
                                if (volume == EFnsVolumeType.FNS_VOLUME_440)
                                {
                                    RCNotifyFns440 j_l = notifyes[p] as RCNotifyFns440;
                                    if (j_l != null)
                                        j_l.try_send_notify_on_error_packet(tmp_list_for_notify, "", att_f_name, smtp_noter_conf, tmp_list_for_notify2, in_arch_440_mode == EFns440OptInArchSorting.FNS_IN_SORT_SMEV);
                                }
                                if (volume == EFnsVolumeType.FNS_VOLUME_311)
                                {
                                    RCNotifyFns311 j_l = notifyes[p] as RCNotifyFns311;
                                    if (j_l != null)
                                        j_l.try_send_notify_on_error_packet(tmp_list_for_notify, "", att_f_name, smtp_noter_conf, tmp_list_for_notify2, false);
                                }
                            }

                            // With more than one error, the message is wrapped as "too many
                            // errors, for example:" and names the outer archive.
                            if (errc > 1)
                                err_msg = "Для вх архива " + Path.GetFileName(_arch_attempt_fname) + " слишком много ошибок, например:" + err_msg;
                            REventRuleFileErrorFns440In evt_error = new REventRuleFileErrorFns440In(fr, wc, err_msg, _arch_attempt_fname);
                            if (in_arch_440_mode == EFns440OptInArchSorting.FNS_IN_SORT_SMEV)
                                evt_error.set_is_smev();
                            // An extra line saying the archive's files were not processed is added
                            // only when every error came from the same non-empty transport name.
                            // Example: transports "B.arj" and "B.arj" add the line for B.arj;
                            // "B.arj" and "C.arj", or any empty name, do not.
                            bool all_arch_corr = false;
                            string err_embg_file = "";
                            for (int j = 0; j < files_list.Count; j++)
                            {
                                evt_error.add_err_file_info(files_list[j], false, err_text_list[j]);
                                if (tranc_list[j] == "")
                                    all_arch_corr = true;
                                else if (err_embg_file != "" && err_embg_file != tranc_list[j])
                                    all_arch_corr = true;

                                err_embg_file = tranc_list[j];
                            }
                            if (err_embg_file == "")
                                all_arch_corr = true;
                            if (!all_arch_corr)
                                evt_error.add_err_file_info(err_embg_file, true, "Файлы, входящие в состав архива - небыли обработаны");
                            _errors.Add(evt_error);
                        }
                    }
                }
            }
            // The errors left here are those not grouped above, such as inputs with surviving
            // files or error-named retries outside source_ids.
            for (int i = 0; i < source_errors_list.Count; i++)
            {
                if (!source_errors_list[i].is_ok)
                {
                    string tmp_str, src_desc;
                    tmp_str = "Ошибка обработки вх. файла " + source_errors_list[i].out_file_short;
                    src_desc = "";
                    if (source_errors_list[i].trasn_file_short != "")
                        src_desc = source_errors_list[i].trasn_file_short;
                    if (source_errors_list[i].att_file_short != "")
                    {
                        if (src_desc.Trim() != "")
                            src_desc = source_errors_list[i].att_file_short + "/" + src_desc;
                        else
                            src_desc = source_errors_list[i].att_file_short;
                    }
                    if (src_desc != "")
                        tmp_str = tmp_str + " из " + src_desc;
                    tmp_str += ":\r\n";
                    tmp_str += source_errors_list[i].err_msg;
                    // Same split as in process_file_copy_error. Failures with need_db_backup carry
                    // the file path and source folder and also the SMEV client and query ids; the
                    // others carry only text.
                    if (source_errors_list[i].need_db_backup)
                    {
                        REventRuleFileErrorFns440In evt_error = new REventRuleFileErrorFns440In(fr, wc, tmp_str, source_errors_list[i].real_file_path);
                        if (source_errors_list[i].att_file_full == "")
                            evt_error.set_fns_mode(source_errors_list[i].source_file_dir);
                        else
                            evt_error.set_fns_mode(Path.GetDirectoryName(source_errors_list[i].att_file_full));
                        if (in_arch_440_mode == EFns440OptInArchSorting.FNS_IN_SORT_SMEV)
                            evt_error.set_is_smev();

                        evt_error.add_err_file_info(source_errors_list[i].out_file_short, false, source_errors_list[i].err_msg);
                        evt_error.add_smev_in_msg_params(source_errors_list[i].cba_xml_client_id, source_errors_list[i].cba_xml_zapros_id);

                        _errors.Add(evt_error);
                    }
                    else
                    {
                        REventRuleFileErrorFns440In evt_error = new REventRuleFileErrorFns440In(fr, wc, tmp_str);
                        evt_error.set_postfix(" ошибка обработки " + source_errors_list[i].out_file_short);
                        evt_error.add_err_file_info(source_errors_list[i].out_file_short, false, source_errors_list[i].err_msg);
                        if (in_arch_440_mode == EFns440OptInArchSorting.FNS_IN_SORT_SMEV)
                            evt_error.set_is_smev();
                            
                        _errors.Add(evt_error);
                    }

                    //пошлем и рассылки, если нужно
                    List<string> tmp_list_for_notify = new List<string>();
                    List<string> tmp_list_for_notify2 = new List<string>();

                    // Each remaining error is also sent to every error notification as a message
                    // of its own, with the file name added when the message lacks it.
                    string tmp_s = source_errors_list[i].err_msg;
                    if (tmp_s.ToUpper().IndexOf(source_errors_list[i].out_file_short.ToUpper()) == -1)
                        tmp_s = "Ошибка обработки " + source_errors_list[i].out_file_short + ": " + tmp_s;
                    tmp_list_for_notify.Add(tmp_s);
                    tmp_list_for_notify2.Add(source_errors_list[i].out_file_short);
                    for (int p = 0; p < notifyes.Count; p++)
                    {
                        if (volume == EFnsVolumeType.FNS_VOLUME_440)
                        {
                            RCNotifyFns440 j_l = notifyes[p] as RCNotifyFns440;
                            if (j_l != null)
                                j_l.try_send_notify_on_error_packet(tmp_list_for_notify, source_errors_list[i].att_file_short, source_errors_list[i].trasn_file_short, smtp_noter_conf, tmp_list_for_notify2, in_arch_440_mode == EFns440OptInArchSorting.FNS_IN_SORT_SMEV);
                        }
                        if (volume == EFnsVolumeType.FNS_VOLUME_311)
                        {
                            RCNotifyFns311 j_l = notifyes[p] as RCNotifyFns311;
                            if (j_l != null)
                                j_l.try_send_notify_on_error_packet(tmp_list_for_notify, source_errors_list[i].att_file_short, source_errors_list[i].trasn_file_short, smtp_noter_conf, tmp_list_for_notify2, false);
                        }
                    }
                }
            }
        }
    }
}
