/*
 * Stages 550-form input files into a per-session temporary folder, classifies each file by its
 * name, unpacks archives, fills per-file requisites from the name, the file contents and database
 * lookups, and turns recorded failures and duplicates into log events and mail notifications.
 * Files enter through add_source_file, which copies them into arch_tmp_dir and appends them to
 * source_files_list. Failed files move to source_errors_list, and duplicates and notice problems
 * go to the FileAdditionalInfo lists. get_runtime_errors and the notify methods later read these
 * lists. Removal from source_files_list uses source_file_idx, so callers must point it at the file
 * being handled before an error or unpack call removes it.
 */
using System;
using System.Text;
using System.IO;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ixvobex;

namespace cb_workflow
{
    /// <summary>
    /// Per-file requisites that setFileReqs fills from the file name and contents: type, date, root
    /// document link and the processing state read from a notice. The database id is kept in a
    /// protected field and read and written through get_db_id and set_db_id.
    /// </summary>
    public class Fns550DocRequistes
    {
        public Fns550DocRequistes(string _full_fname)
        {
            full_file_name = _full_fname;
        }

        public string full_file_name = "";          // полный путь к файлу
        public string short_file_name = "";         // имя только файла
        public string root_doc_name = "";           // имя корневого док. (только для уведомлений)
        public DateTime root_doc_date = DateTime.MinValue; // дата корневого док. (только для уведомлений)
        public string str_doc_req = "";             // краткая расшифровка типа файла
        public string str_proc_res = "";            // краткая расшифровка состояние файла (для уведомлений, что принято, отвергнуто, на рассмотрении)
        public DateTime doc_date_time = DateTime.MinValue;
        public string input_check_error = "";
        public long parent_doc_id;   // id родительского документа, т.е. возвращается id документа, которое породило данное
        public long root_doc_id;     // id корневого документа, по которому нужно отправить в ДБ оповещение, либо id запроса
        public bool _err_parent_doc_id; // наличие ошибки id родителя = проставлен признак HAS_INVALID_LINK по переданному id родительского документа
        public bool _err_root_doc_id;   // наличие ошибки id корневого = проставлен признак HAS_INVALID_LINK по переданному id корневого документа
        public EDoc550Type doc_type = EDoc550Type.DOC_TYPE_NOT_SET;
        public uint doc_status = 0;
        public int fname_hash = 0;
        protected long _db_cache_id = 0;
        public string _full_reserv_path = ""; // полный путь к резервной файлу
        public Fns550TranRequisites tran_file_data = null;

        public long get_db_id()
        {
            return _db_cache_id;
        }

        public void set_db_id(long _id)
        {
            _db_cache_id = _id;
        }

    }

    /// <summary>
    /// Transport file requisites. The name-based constructor also stores the upper-cased name
    /// without extension, so "cb_550p_x.arj" gives "CB_550P_X". A null or empty name leaves
    /// short_f_name_woe as "".
    /// </summary>
    public class Fns550TranRequisites
    {
        public Fns550TranRequisites(string _s_fname)
        {
            short_f_name = _s_fname;
            if (!string.IsNullOrEmpty(short_f_name))
            {
                short_f_name_woe = Path.GetFileNameWithoutExtension(short_f_name).ToUpper();
            }
        }

        /// <summary>
        /// Copies all six fields of other, field by field, into the new instance.
        /// </summary>
        public Fns550TranRequisites(Fns550TranRequisites other)
        {
            tr_id = other.tr_id;
            short_f_name = other.short_f_name;
            svk_att_f_name = other.svk_att_f_name;
            full_reserv_path = other.full_reserv_path;
            file_count = other.file_count;
            short_f_name_woe = other.short_f_name_woe;
        }

        public string short_f_name = "";
        public string short_f_name_woe = "";
        public string svk_att_f_name = "";
        public string full_reserv_path = "";
        public long tr_id = 0;
        public int file_count;
    }

    /// <summary>
    /// Per-run state for one 550 processing session: temp and output folders, staged source files,
    /// error files, duplicate and notice info, and the notifiers to mail.
    /// </summary>
    internal class Cb550Context
    {
        /// <summary>
        /// Source file kinds that getSourceFileType recognizes by name. Unknown marks a name that
        /// matches no rule, and add_source_file rejects it.
        /// </summary>
        public enum SourceFileType
        {
            Unknown = 0,
            Archive = 1,

            ArchiveIn = 201,
            Message = 211,
            NotificationIn = 213,

            ArchiveOut = 202,
            NotificationOut = 214
        }

        public const EFnsVolumeType volume = EFnsVolumeType.CB_VOLUME_550;
        // протектед
        protected string _err_prefix;
        /// <summary>
        /// Recreated empty by init_dirs and deleted by clear_tmp_files. Source copies, extracted
        /// archive entries and error files are all written here.
        /// </summary>
        protected string arch_tmp_dir = ""; // = программа_папка/tmp + _err_prefix + sess_guid
        protected string dir_tmp_out = ""; // выходная папка выполнения процедуры = программа_папка/ + датавремя + "_" + sess_guid
        /// <summary>
        /// Separator put before each detail line in event texts: CRLF, four spaces and "- ".
        /// </summary>
        public const string FILE_INFO_PREFIX = "\r\n    - ";
                                                    // список с IDшниками файлов исходного задания (свайпнутого ипр.)
        protected List<Int32> source_ids = new List<int>();
        /// <summary>
        /// Index into source_files_list of the file currently being processed. unpackArchive and
        /// moveFile2Errors remove the entry at this index.
        /// </summary>
        protected int source_file_idx;
        protected List<RCFns550TempFile> source_files_list = new List<RCFns550TempFile>(); // список с файлами представляющими собой исходники
        protected List<RCFns550TempFile> source_errors_list = new List<RCFns550TempFile>(); // список с файлами представляющими собой
        /// <summary>
        /// Read cursor used by get_next_file_to_result. Nothing shown resets it, so each file is
        /// returned at most once per context.
        /// </summary>
        protected int result_file_idx; // итератор по выходному списку файлов

        /// <summary>
        /// Holds every duplicate and notice-error record. sendNotifiesDoublesEvents and
        /// addFileInfo2Buffer read it.
        /// </summary>
        protected FileInfoList fileInfoList = new FileInfoList(); // список информации, которая сохраняет файлы после попытки обработки
        protected FileInfoList fileInfoList_dub_doc = new FileInfoList(); // дублицированные документы
        protected FileInfoList fileInfoList_dub_uv = new FileInfoList(); // дублицированные извещения
        protected string sess_guid = "";
        protected List<NoteCb550Uv> uv_notes = new List<NoteCb550Uv>();
        protected DbFactory_550 db_factory; // для общения с БД
        protected PsDb db_conn;
        protected RCWorkContext baseContext;
        protected epvv_workflow.RCSvkRFoivConfig svk_epvv_config;
        protected List<RCNotifyCb550> notifies = new List<RCNotifyCb550>();
        /// <summary>
        /// Source kinds this procedure accepts. add_source_file rejects every other kind, so if the
        /// list is empty every file is refused.
        /// </summary>
        protected List<SourceFileType> enabledSourceTypes = new List<SourceFileType>();


        /// <summary>
        /// The order of steps matters. _err_prefix must be set before init_dirs, because the temp
        /// folder name contains it. db_conn must be assigned before the factory, the config and the
        /// notifier list are built from it.
        /// </summary>
        public Cb550Context(PsDb _db_conn, string prog_dir, RCWorkContext context, EDocIOType _ioType)
        {
            baseContext = context;
            db_conn = _db_conn;
            _err_prefix = err_prefix(_ioType);
            init_dirs(prog_dir);
            db_factory = new DbFactory_550(db_conn,volume,_ioType);
            // данные по настройке
            svk_epvv_config = new RCLocalDbConfig(db_conn).get_current_svk_foiv_config();

            set_notify_list(context);

        }


        #region Настройка
        /// <summary>
        /// Creates prog_dir\550p, a fresh temp folder "tmp"+prefix+guid inside it, and a
        /// timestamped output folder ending in the same session guid. It then asks file_utils to
        /// clear old subfolders of 550p, passing 20 as the age limit. A cleanup failure is only
        /// logged as a warning and does not stop construction.
        /// </summary>
        protected void init_dirs(string prog_dir)
        {
            // создание выходной папки
            sess_guid = base_utils.create_file_guid();

            string out_dir = prog_dir + "\\550p";
            if (!Directory.Exists(out_dir)) { Directory.CreateDirectory(out_dir); }

            arch_tmp_dir = out_dir + "\\tmp" + _err_prefix + sess_guid;
            // The guid is new for each session, but any leftover folder with the same name is
            // removed so the session starts empty.
            if (Directory.Exists(arch_tmp_dir)) { Directory.Delete(arch_tmp_dir, true); } // сразу чиститься если ранее не чистилась
            Directory.CreateDirectory(arch_tmp_dir);

            dir_tmp_out = out_dir + "\\" + DateTime.Now.ToString("yyyy_MM_dd_HH_mm_ss_") + sess_guid;
            Directory.CreateDirectory(dir_tmp_out);

            string err_msg = "";
            file_utils.clear_subfolder_older(out_dir + "\\", 20, "", out err_msg);
            if (err_msg != "")
            {
                new REvent(ELogLevel.UA_LOG_WARN, ELogType.UA_LOGT_SYSTEM,
                            "Ошибка очистки временной папки для 4498", err_msg).log();
            }
        }

        /// <summary>
        /// Keeps only the active CB_550 notifiers that really are RCNotifyCb550. Any other entry
        /// fails the `as` cast and is skipped without an error.
        /// </summary>
        private void set_notify_list(RCWorkContext context)
        {
            notifies = new List<RCNotifyCb550>();
            List<RCNotify> vm1;
            context.get_f_data().get_active_notificators(out vm1, RCNotifyType.NOTIFY_TYPE_CB_550);
            for (int i = 0; i < vm1.Count; i++)
            {
                RCNotifyCb550 ss = vm1[i] as RCNotifyCb550;
                if (ss != null) notifies.Add(ss);
            }
        }
        #endregion настройка

        #region работа с файлами 550 формы

        /// <summary>
        /// Maps the I/O direction to the prefix used in folder and error file names. Any value
        /// other than DOC_IN or DOC_OUT gets "_550un_".
        /// </summary>
        public static string err_prefix(EDocIOType ioType)
        {
            if (EDocIOType.DOC_IN.Equals(ioType)) return "_550in_";
            if (EDocIOType.DOC_OUT.Equals(ioType)) return "_550ou_";
            return "_550un_";
        }
        
        /// <summary>
        /// Reports a duplicate when fileName equals, ignoring case, the transport name or the
        /// output name of any staged source file. It returns false with a message on the first
        /// match. The message names the earlier archive only when that file came from one
        /// (att_file_short not empty).
        /// </summary>
        protected bool check_input_file_for_errors(string archiveName, string fileName, out string err_msg)
        {
            err_msg = "";
            foreach (RCFns550TempFile control in source_files_list)
            {
                if (control.trasn_file_short.ToLower() == fileName.ToLower() ||
                    control.out_file_short.ToLower() == fileName.ToLower())
                {
                    err_msg = "Обнаружено дублирование по входящему файлу: файл "
                              + fileName + " (" + Path.GetFileName(archiveName) + ")";
                    if (!string.IsNullOrEmpty(control.att_file_short))
                    {
                        err_msg = err_msg + " найден в более раннем " + control.att_file_short + "!";
                    }
                    return false;
                }
            }
            return true;
        }

        public int getSourceFilesCount()
        {
            return source_files_list.Count;
        }

        /// <summary>
        /// The name is upper-cased and the extension lower-cased, so matching ignores case. Each
        /// length check counts the whole file name, extension included. Rules are tried in order.
        /// Any ".xml" starting with "ERR_" counts as NotificationOut whatever its length. Any other
        /// ".arj" or ".zip" becomes the generic Archive kind, and the result stays Unknown only
        /// after every rule has failed.
        /// </summary>
        public static SourceFileType getSourceFileType(string fileName)
        {
            SourceFileType headerResult = SourceFileType.Unknown;
            String name_file = Path.GetFileName(fileName).ToUpper();
            String ext = Path.GetExtension(fileName).ToLower();
            if (name_file.StartsWith("CB_ES550P_") && ext.Equals(".xml")
                && name_file.Length == 26)
                headerResult = SourceFileType.Message;
            else if (name_file.StartsWith("ARH550P_") && ext.Equals(".arj")
                && name_file.Length == 34)
                headerResult = SourceFileType.ArchiveOut;
            else if (name_file.StartsWith("UVARH550P_") && ext.Equals(".xml")
                && name_file.Length == 36)
                headerResult = SourceFileType.NotificationIn;
            else if (name_file.StartsWith("CB_550P_") && ext.Equals(".arj") &&
                name_file.Length == 24)
                headerResult = SourceFileType.ArchiveIn;
            else if (name_file.StartsWith("UV_") && ext.Equals(".xml")
                && name_file.Length == 39)
                headerResult = SourceFileType.NotificationOut;
            else if (name_file.StartsWith("ERR_") && ext.Equals(".xml"))
                headerResult = SourceFileType.NotificationOut;
            else if (ext.Equals(".arj") || ext.Equals(".zip"))
                headerResult = SourceFileType.Archive;
            return headerResult;
        }
        /// <summary>
        /// Добавление файла, на вход которому подаётся его полный путь
        /// </summary>
        /// <param name="input_file">Полный путь до файла</param>
        /// <param name="err_txt"></param>
        /// <param name="source_idx"></param>
        /// <returns></returns>
        public bool add_source_file(string input_file, out string err_txt, int source_idx)
        {
            err_txt = "";

            SourceFileType fileType = getSourceFileType(input_file);
            if (fileType.Equals(SourceFileType.Unknown))
            {
                err_txt = string.Format(" неизвестный формат имени файла '{0}'!", input_file);
                return false;
            }
            
            if (!enabledSourceTypes.Contains(fileType))
            {
                err_txt = string.Format(" формат файла '{0}' не подходит для данной процедуры!", input_file);
                return false;
            }

            RCFns550TempFile newTmpFile = new RCFns550TempFile();
            newTmpFile.out_file_short = Path.GetFileName(input_file).ToUpper();
            newTmpFile.real_file_path = arch_tmp_dir + "\\" + Path.GetFileName(input_file);
            newTmpFile.source_file_dir = Path.GetDirectoryName(input_file);
            newTmpFile._input_id = source_idx;
            source_ids.Add(source_idx);
            File.Copy(input_file, newTmpFile.real_file_path, true);
            source_files_list.Add(newTmpFile);
            return true;
        }

        /// <summary>
        /// Extracts every entry of an archive into arch_tmp_dir. Each new entry goes to the
        /// returned list and also adds a transport document to docs. An entry whose target already
        /// exists, because an earlier archive in this session extracted a file of that name, is
        /// extracted under a unique error name and queued as an error instead. Any failure sends
        /// the archive to errors, always removing it from source_files_list, and is rethrown as
        /// SystemException, so the backup and removal steps after the try block are skipped.
        /// </summary>
        protected List<RCFns550TempFile> unpackArchive(RCFns550TempFile sourceFile, int err_phaze,
            int source_err_phaze, List<CbDocEvtParams> docs, bool backup, bool removeFromSource)
        {
            var resultList = new List<RCFns550TempFile>();
            try
            {
                List<RCFns550TempFile> newErrortList = new List<RCFns550TempFile>();
                List<string> contList = new List<string>();
                // Извлечение файлов из архива
                var ajr = new CRMyArj(sourceFile.real_file_path, true);
                ajr.get_f_names(out contList, true);

                // An archive with no entries is treated as a failure and goes through the catch
                // path below.
                if (contList.Count == 0) throw new Exception("архив не содержит файлов");
                // The archive size in bytes and the entry count are passed to every transport
                // document created from this archive.
                long afn_size = new FileInfo(sourceFile.real_file_path).Length;

                for (int i = 0; i < contList.Count; i++)
                {
                    RCFns550TempFile newerFile = new RCFns550TempFile(sourceFile);
                    newerFile.trasn_file_short = sourceFile.out_file_short;
                    newerFile.out_file_short = contList[i];
                    newerFile.real_file_path = getArchiveEntryTmpPath(contList[i]);
                    newerFile.att_file_full = sourceFile.real_file_path;
                    newerFile.att_file_short = Path.GetFileName(newerFile.att_file_full);

                    if (File.Exists(newerFile.real_file_path) == true) //если дубль внутри архива - сразу отправлять в ошибки
                    {
                        newerFile.real_file_path = createErrorFileName(err_phaze, sourceFile);
                        newerFile.set_err_msg("Файл " + newerFile.out_file_short + " был обнаружен в другом трансп. архиве!",
                            (source_err_phaze <= 2));
                        ajr.extract_file_by_num(i, newerFile.real_file_path);
                        newErrortList.Add(newerFile);
                    }
                    else
                    {
                        ajr.extract_file_by_num(i, newerFile.real_file_path);
                        resultList.Add(newerFile);
                        docs.Add(createTranspDoc(newerFile, EDocIOType.DOC_IN, afn_size, contList.Count));
                    }
                }
                // Duplicate entries join source_errors_list only after the loop has finished,
                // together in one batch.
                source_errors_list.AddRange(newErrortList);
                ajr.dispose();
            }
            catch (Exception ex)
            {
                string full_error_info = "Ошибка распаковки архива " + Path.GetFileName(sourceFile.out_file_short) + ": " + ex.Message;
                moveFile2Errors(sourceFile, err_phaze, full_error_info, false, true);
                throw new SystemException(full_error_info);
            }

            if (backup)
            {
                backup_and_move_in_arch_files(sourceFile.real_file_path);
            }

            if (removeFromSource)
            {
                source_files_list.RemoveAt(source_file_idx);
            }

            return resultList;
        }

        /// <summary>
        /// Rejects entry names whose full path would resolve outside arch_tmp_dir, for example
        /// "..\\x.xml", by throwing, which unpackArchive's catch then handles. The returned path is
        /// the plain concatenation, not the normalized one used for the check.
        /// </summary>
        private string getArchiveEntryTmpPath(string entryName)
        {
            string baseDir = Path.GetFullPath(arch_tmp_dir).TrimEnd('\\', '/') + Path.DirectorySeparatorChar;
            string fullPath = Path.GetFullPath(Path.Combine(baseDir, entryName));
            if (!fullPath.StartsWith(baseDir, StringComparison.OrdinalIgnoreCase))
            {
                throw new Exception("недопустимое имя файла в архиве: " + entryName);
            }
            return arch_tmp_dir + "\\" + entryName;
        }

        /// <summary>
        /// Builds an incoming document record for an extracted entry. The record gets the entry's
        /// temp path, the archive's transport name and the archive size, its conversion path is set
        /// to the archive's short name, and its capacity is set to the entry count.
        /// </summary>
        protected static CbDocEvtParams createTranspDoc(RCFns550TempFile messageFile, EDocIOType docType, 
            long afn_size, int afn_capacity)
        {
            CbDocEvtParams result = new CbDocEvtParams("", messageFile.real_file_path, messageFile.trasn_file_short, docType,
                      afn_size, 0, -1, -1);
            result.set_transp_conv_path(messageFile.att_file_short);
            result.conv_file_capacity =afn_capacity;
            return result;
        }

        /// <summary>
        /// Parses 8 characters at offset as yyyyMMdd with the invariant culture. The name must be
        /// longer than offset+8, so at least one character must follow the date. With offset 8 and
        /// a 24-character name, characters 8 to 15 are parsed. On failure it returns
        /// DateTime.MinValue and sets error_str.
        /// </summary>
        protected static DateTime get_date_from_filename(string file_name, int offset, 
            out string error_str)
        {
            error_str = "";
            DateTime resultValue;
            if (file_name.Length > offset + 8 && DateTime.TryParseExact(file_name.Substring(offset, 8),
                    "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out resultValue))
            {
                return resultValue;
            }
            error_str = "Не удалось прочитать дату документа по имени файла";
            return DateTime.MinValue;
        }

        /// <summary>
        /// A new GUID makes each error name unique, so several errors for the same source name
        /// never collide. The result is the prefix, then the phase number, then the GUID, then the
        /// original short name.
        /// </summary>
        protected string createErrorFileName(int err_phaze, RCFns550TempFile sourceFile)
        {
            return arch_tmp_dir + "\\" + _err_prefix + err_phaze.ToString()
                + Guid.NewGuid().ToString() + sourceFile.out_file_short;
        }

        /// <summary>
        /// Always adds an error copy of tmpFile to source_errors_list. The physical file is moved
        /// to a unique error name only when copy2Error is set. Otherwise the error entry keeps
        /// pointing at the original temp path.
        /// </summary>
        protected void moveFile2Errors(RCFns550TempFile tmpFile, int err_phaze, string err_txt,
                            bool copy2Error, bool removeFromSource)
        {
            RCFns550TempFile newErrorFile = new RCFns550TempFile(tmpFile);
            newErrorFile.set_err_msg(err_txt,false);
            source_errors_list.Add(newErrorFile);
            if (copy2Error)
            {
                newErrorFile.real_file_path = createErrorFileName(err_phaze, tmpFile);
                File.Move(tmpFile.real_file_path, newErrorFile.real_file_path);
            }
            if (removeFromSource)
            {
                source_files_list.RemoveAt(source_file_idx);
            }
        }

        private string backup_and_move_in_arch_files(string real_file_path)
        {
            return "";
        }

        /// <summary>
        /// Checks the file against itself, passing fileIn as both input and output. It returns the
        /// check result and its message instead of throwing.
        /// </summary>
        protected bool checkFileKA(out string err_txt, string fileIn, RCSignaConf sconf, RCSignaContext sign_context)
        {
            return sign_context.check_file_KA_no_exc(out err_txt, fileIn, fileIn, sconf);
        }

        /// <summary>
        /// Signs the file in place, writing to the same path it reads. A failed signature is raised
        /// as SystemException carrying the signer's message.
        /// </summary>
        protected void setFileKA(string filePath, RCSignaConf sconf, RCSignaContext sign_context)
        {
            string err_msg;
            if (!sign_context.sign_file(out err_msg, filePath, filePath, sconf))
            {
                throw new SystemException(err_msg);
            }
        }
        #endregion работа с файлами

        #region Взаимодействие файла родителя с потомками

        /// <summary>
        /// Returns the staged files one by one in list order, advancing result_file_idx. After the
        /// last one it returns false with file set to null.
        /// </summary>
        public bool get_next_file_to_result(out RCFns550TempFile file)
        {
            file = null;
            if (result_file_idx < source_files_list.Count)
            {
                file = source_files_list[result_file_idx];
                result_file_idx++;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Deletes the whole session temp folder, including any error files kept there. Failures
        /// are logged as warnings and not rethrown.
        /// </summary>
        public void clear_tmp_files()
        {
            try
            {
                Directory.Delete(arch_tmp_dir, true);
            }
            catch (Exception ex)
            {
                new REvent(ELogLevel.UA_LOG_WARN, ELogType.UA_LOGT_SYSTEM, "Ошибка:" + ex.Message, "").log();
            }
        }
        #endregion взаимод. файла родителя с потомками

        #region Работа с неообработаными файлами
        /// <summary>
        /// Each duplicate is recorded twice: once in the general list, which feeds the combined
        /// event and the per-file info, and once in the document-specific list, which feeds
        /// get_double_warn_info_for_docs.
        /// </summary>
        protected void addDoubleFileInfo_doc(RCFns550TempFile tmpFile, string err_txt)
        {
            fileInfoList.Add(new FileAdditionalInfo(tmpFile, err_txt,
                FileAdditionalInfo.InfoType.DUB));
            fileInfoList_dub_doc.Add(new FileAdditionalInfo(tmpFile, err_txt,
                FileAdditionalInfo.InfoType.DUB));
        }

        /// <summary>
        /// Same as addDoubleFileInfo_doc, but the second record goes to the notice-specific list
        /// read by get_double_warn_info_for_uv.
        /// </summary>
        protected void addDoubleFileInfo_uv(RCFns550TempFile tmpFile, string err_txt)
        {
            fileInfoList.Add(new FileAdditionalInfo(tmpFile, err_txt,
                FileAdditionalInfo.InfoType.DUB));
            fileInfoList_dub_uv.Add(new FileAdditionalInfo(tmpFile, err_txt,
                FileAdditionalInfo.InfoType.DUB));
        }
        #endregion работа с непроход. файлами


        #region Работа с файлами реквизитов
        /// <summary>
        /// Looks up the id of the document the notice refers to, using root_doc_name. A failed
        /// lookup is logged as a user warning and stored as UV_ERROR info. input_check_error is
        /// then cleared, so the notice file itself still counts as valid.
        /// </summary>
        protected void setUvReqs(RCFns550TempFile tmpFile)
        {
            Fns550DocRequistes _rt_reqs = tmpFile._rt_db_reqs;
            //у извещений ссылка на родительский документ (id запроса)
            _rt_reqs.root_doc_id = db_factory.get_550_file_id(_rt_reqs.root_doc_name,
                                                out _rt_reqs.input_check_error);

            if (_rt_reqs.input_check_error != "") // ошибка извещения уже не ошибка файла, а только ошибка обработки извещения
            {
                string event_title = "Обработка извещения '" + _rt_reqs.short_file_name + "'";
                REvent ev = new REvent(ELogLevel.UA_LOG_WARN, ELogType.UA_LOGT_USER, event_title,
                                        event_title + FILE_INFO_PREFIX + _rt_reqs.input_check_error);
                if (baseContext != null)
                {
                    ev.set_context_params(baseContext);
                }
                ev.log();
                fileInfoList.Add(new FileAdditionalInfo(tmpFile, _rt_reqs.input_check_error,
                    FileAdditionalInfo.InfoType.UV_ERROR));
                _rt_reqs.input_check_error = "";
            }
        }

        /// <summary>
        /// Builds new requisites and attaches them to tmpFile before filling them in, so tmpFile
        /// has requisites even when a check fails. The file kind chooses the document type, the
        /// label and where in the name the date is read. For ArchiveIn and Message the offset
        /// equals the prefix length, so the date directly follows the prefix. Any error is left in
        /// input_check_error. A generic Archive or Unknown kind is marked as an undetermined type.
        /// </summary>
        protected void setFileReqs(RCFns550TempFile tmpFile)
        {
            Fns550DocRequistes _rt_reqs = new Fns550DocRequistes(tmpFile.real_file_path);
            tmpFile._rt_db_reqs = _rt_reqs;
            string p_src = _rt_reqs.full_file_name;
            _rt_reqs.short_file_name = Path.GetFileName(p_src).ToUpper();
            // The hash is computed from the upper-cased short name, so names that differ only in
            // case get the same hash.
            _rt_reqs.fname_hash = FnsDbFactoryBase._hash32(_rt_reqs.short_file_name);
            SourceFileType fileType = getSourceFileType(_rt_reqs.short_file_name);

            if (SourceFileType.ArchiveIn.Equals(fileType))
            {
                _rt_reqs.doc_type = EDoc550Type.DOC_TYPE_550_TRANSP_FILE_IN;
                _rt_reqs.str_doc_req = "входящий транспортный архив";
                _rt_reqs.doc_date_time = get_date_from_filename(_rt_reqs.short_file_name,
                    8, out _rt_reqs.input_check_error);
                return;
            }
            if (SourceFileType.ArchiveOut.Equals(fileType))
            {
                _rt_reqs.doc_type = EDoc550Type.DOC_TYPE_550_TRANSP_FILE_OUT;
                _rt_reqs.str_doc_req = "исходящий транспортный архив";
                _rt_reqs.doc_date_time = get_date_from_filename(_rt_reqs.short_file_name,
                    18, out _rt_reqs.input_check_error);
                return;
            }
            if (SourceFileType.Message.Equals(fileType))
            {
                _rt_reqs.doc_type = EDoc550Type.DOC_TYPE_550_DOC_IN;
                _rt_reqs.str_doc_req = "файл входящих сообщений";
                _rt_reqs.doc_date_time = get_date_from_filename(_rt_reqs.short_file_name,
                    10, out _rt_reqs.input_check_error);
                return;
            }
            if (SourceFileType.NotificationIn.Equals(fileType))
            {
                _rt_reqs.doc_type = EDoc550Type.DOC_TYPE_550_UV_IN;
                _rt_reqs.str_doc_req = "файл входящего извещения";
                _rt_reqs.doc_date_time = get_date_from_filename(_rt_reqs.short_file_name,
                    20, out _rt_reqs.input_check_error);
                // The notice body is read only when the name date parsed. readUvState can also
                // update doc_date_time through the ref argument.
                if (_rt_reqs.input_check_error == "")
                {
                    _rt_reqs.doc_status = Cb550InContext.readUvState(p_src,
                                        out _rt_reqs.root_doc_name, out _rt_reqs.root_doc_date,
                                        ref _rt_reqs.doc_date_time,
                                        out _rt_reqs.str_proc_res, out _rt_reqs.input_check_error);
                }
                // The database lookup for the root document happens only when both the name and
                // the body checks passed. Otherwise the method ends with the error still set.
                if (_rt_reqs.input_check_error == "")
                {
                    setUvReqs(tmpFile);
                    return;
                }
            }
            else if (SourceFileType.NotificationOut.Equals(fileType))
            {
                _rt_reqs.doc_type = EDoc550Type.DOC_TYPE_550_UV_OUT;
                _rt_reqs.str_doc_req = "файл исходящего извещения";
                // Names starting with "ERR_" carry no date to parse. Today's date is used for both
                // dates, and the root name is the part after the prefix, so "ERR_X.XML" gives
                // "X.XML".
                if (_rt_reqs.short_file_name.StartsWith("ERR_"))    //ошибочные пишут отдельный xml (пришли не на все файлы)
                {
                    _rt_reqs.doc_date_time = DateTime.Now.Date;
                    _rt_reqs.root_doc_name = _rt_reqs.short_file_name.Substring(4);
                    _rt_reqs.root_doc_date = DateTime.Now.Date;
                    _rt_reqs.str_proc_res = "Ошибка";
                    _rt_reqs.input_check_error = "";
                }
                else
                {
                    _rt_reqs.doc_date_time = get_date_from_filename(_rt_reqs.short_file_name,
                        23, out _rt_reqs.input_check_error);
                    if (_rt_reqs.input_check_error == "")
                    {
                        _rt_reqs.doc_status = Cb550OutContext.readUvState(p_src, out _rt_reqs.root_doc_name,
                                                                            out _rt_reqs.root_doc_date,
                                                                            out _rt_reqs.str_proc_res,
                                                                            out _rt_reqs.input_check_error);
                    }
                }
                if (_rt_reqs.input_check_error == "")
                {
                    setUvReqs(tmpFile);
                    return;
                }
            }
            else
            {
                _rt_reqs.input_check_error = "Не определен тип файла";
            }
        }

        /// <summary>
        /// Joins the info of each duplicate document, ending every entry with CRLF. It returns ""
        /// when there are none.
        /// </summary>
        public string get_double_warn_info_for_docs()
        {
            String user_event_info = "";
            List<FileAdditionalInfo> dubFilesInfo = fileInfoList_dub_doc.GetList(FileAdditionalInfo.InfoType.DUB);
            if (dubFilesInfo.Count > 0)
            {
                foreach (FileAdditionalInfo fai in dubFilesInfo)
                {
                    user_event_info += fai.info;
                    user_event_info += "\r\n";
                }
            }
            return user_event_info;
        }

        /// <summary>
        /// Same as get_double_warn_info_for_docs, but reads the duplicate notice list.
        /// </summary>
        public string get_double_warn_info_for_uv()
        {
            String user_event_info = "";
            List<FileAdditionalInfo> dubFilesInfo = fileInfoList_dub_uv.GetList(FileAdditionalInfo.InfoType.DUB);
            if (dubFilesInfo.Count > 0)
            {
                foreach (FileAdditionalInfo fai in dubFilesInfo)
                {
                    user_event_info += fai.info;
                    user_event_info += "\r\n";
                }
            }
            return user_event_info;
        }
        #endregion работа с файлами реквизитов

        /// <summary>
        /// Logs one user warning listing every duplicate in the general list, one per line. The
        /// event gets the work context only when baseContext is set. Nothing is logged when there
        /// are no duplicates.
        /// </summary>
        internal void sendNotifiesDoublesEvents()
        {
            List<FileAdditionalInfo> fais = fileInfoList.GetList(FileAdditionalInfo.InfoType.DUB);
            if (fais.Count > 0)
            {
                StringBuilder doubleText = new StringBuilder();
                foreach (FileAdditionalInfo fai in fais)
                {
                    doubleText.Append(fai.info);
                    doubleText.Append("\r\n");
                }
                REvent ev = new REvent(ELogLevel.UA_LOG_WARN, ELogType.UA_LOGT_USER, "Обнаружены ранее обработанные файлы",
                    doubleText.ToString());
                if (baseContext != null)
                    ev.set_context_params(baseContext);
                ev.log();
            }
        }

        /// <summary>
        /// Reads the SMTP config only when at least one notifier exists. If sending is switched
        /// off, one warning is logged and no notifier gets mail. Otherwise each notifier gets up to
        /// three messages, one per text that is non-empty and whose send flag it has set.
        /// </summary>
        public void sendNotifyOk(string text_doc, string text_uv_in, string text_uv_out)
        {
            if (notifies.Count > 0)
            {
                RCSmtpNoterConfig mailConfig = new RCLocalDbConfig(db_conn).get_current_smtp_noter_config();
                if (!mailConfig.noter_on)
                {
                    new REvent(ELogLevel.UA_LOG_WARN, ELogType.UA_LOGT_USER, "Не можем отправить уведомление, так как отправка уведомлений выключена", "").log();
                    return;
                }
                foreach (RCNotifyCb550 cb550Not in notifies)
                {
                    if (cb550Not.send_on_docs && text_doc != "")
                    {
                        cb550Not.send_notify_with_event(mailConfig,text_doc, "Сообщение об обработке файлов по форме 550 (входные ЭС)");
                    }
                    if (cb550Not.send_on_uved_in && text_uv_in != "")
                    {
                        cb550Not.send_notify_with_event(mailConfig, text_uv_in, "Сообщение об обработке файлов по форме 550 (входные увед.)");
                    }
                    if (cb550Not.send_on_uved_out && text_uv_out != "")
                    {
                        cb550Not.send_notify_with_event(mailConfig, text_uv_out, "Сообщение об обработке файлов по форме 550 (исход. увед.)");
                    }
                }
            }
        }
        /// <summary>
        /// Like sendNotifyOk, but sends one text to every notifier without checking their flags.
        /// </summary>
        public void sendNotifyOk_uv_type(string text)
        {
            if (notifies.Count > 0)
            {
                RCSmtpNoterConfig mailConfig = new RCLocalDbConfig(db_conn).get_current_smtp_noter_config();
                if (!mailConfig.noter_on)
                {
                    new REvent(ELogLevel.UA_LOG_WARN, ELogType.UA_LOGT_USER, "Не можем отправить уведомление, так как отправка уведомлений выключена", "").log();
                    return;
                }
                foreach (RCNotifyCb550 cb550Not in notifies)
                {
                    cb550Not.send_notify_with_event(mailConfig, text, "Сообщение об обработке файлов по форме 550");
                }
            }
        }

        /// <summary>
        /// Returns the note text for the first notice whose short file name matches, ignoring case.
        /// Notes whose file has no requisites are skipped, and "" is returned when nothing matches.
        /// </summary>
        public string get_uv_text_by_f_name(string short_f_name)
        {
            string result = "";
            for (int i = 0; i < uv_notes.Count; i++)
            {
                if (uv_notes[i].uvFile._rt_db_reqs != null &&
                    uv_notes[i].uvFile._rt_db_reqs.short_file_name.ToLower() == short_f_name.ToLower())
                    return uv_notes[i].getNoteText();
            }
            return result;
        }
        /// <summary>
        /// Appends every info record for sourceFile, of any type, each starting with
        /// FILE_INFO_PREFIX, and returns how many were appended.
        /// </summary>
        public int addFileInfo2Buffer(RCFns550TempFile sourceFile, StringBuilder info)
        {
            int result = 0;
            List<FileAdditionalInfo> fais2 = fileInfoList.GetList(sourceFile,
                FileAdditionalInfo.InfoType.ANY);
            foreach (FileAdditionalInfo fai in fais2)
            {
                info.Append(FILE_INFO_PREFIX + fai.info);
                result++;
            }
            return result;
        }

        /// <summary>
        /// Builds error events in two passes. The first pass handles each input id that has no file
        /// left in source_files_list. It gathers and removes that input's errors, sends one
        /// notification per notifier and adds one event. The second pass reports every remaining
        /// error not marked is_ok individually. Both passes prefix a message with "Ошибка обработки
        /// &lt;name&gt;: " unless it already names the file, ignoring case.
        /// </summary>
        public List<REventRuleFileError> get_runtime_errors(RCWorkContext wc, RCFileRecoverer fr)
        {
            RCSmtpNoterConfig mailConfig = new RCLocalDbConfig(db_conn).get_current_smtp_noter_config();
            List<REventRuleFileError> resultErrors = new List<REventRuleFileError>();

            // проверяем ошибки по id файлов в пакете
            for (int i = 0; i < source_ids.Count; i++)
            {
                int srcId = source_ids[i];
                bool exist_source = false;
                for (int j = 0; j < source_files_list.Count; j++)
                {
                    if (source_files_list[j]._input_id == srcId)
                    {
                        exist_source = true;
                        break;
                    }
                }
                if (exist_source == false)
                {
                    List<string> mess = new List<string>();
                    List<string> fnlist = new List<string>();
                    string trans_file = "";
                    string er_txt = "";
                    string source_path = "";
                    int errCount = 0;
                    // The loop runs backwards, so RemoveAt does not skip entries. As a result,
                    // er_txt, source_path and trans_file end up taken from the earliest matching
                    // error, and mess holds the messages in reverse list order.
                    for (int j = source_errors_list.Count - 1; j >= 0; j--)
                    {
                        if (source_errors_list[j]._input_id == srcId)
                        {
                            errCount++;
                            er_txt = source_errors_list[j].err_msg;
                            // если уже первод в assembly работает, то не будем добавлять
                            if (!source_errors_list[j].err_msg.ToUpper().Contains(source_errors_list[j].out_file_short.ToUpper()))
                            {
                                er_txt = "Ошибка обработки " + source_errors_list[j].out_file_short + ": " + er_txt;
                            }
                            mess.Add(er_txt);
                            source_path = source_errors_list[j].att_file_full;
                            // Errors not extracted from an archive have no att_file_full, so the
                            // temp copy's path is used instead.
                            if (source_path == "") source_path = source_errors_list[j].real_file_path;
                            trans_file = source_errors_list[j].trasn_file_short;
                            fnlist.Add(source_errors_list[j].out_file_short);
                            source_errors_list.RemoveAt(j);
                        }
                    }
                    // Nothing is reported for an input id unless an error with a file path was
                    // found.
                    if ((er_txt != "") && (source_path != ""))
                    {
                        foreach (RCNotifyCb550 cb550Not in notifies)
                        {
                            cb550Not.send_notify_on_error(mailConfig,
                                mess, trans_file, fnlist);
                        }
                        // Appends the total only when several errors were merged, for example "
                        // (Всего ошибок: 3)" for three.
                        if (errCount > 1)
                        {
                            er_txt = er_txt + " (Всего ошибок: " + errCount + ")";
                        }
                        resultErrors.Add(new REventRuleFileError(fr, wc, er_txt, source_path));
                    }
                }
            }
            for (int i = 0; i < source_errors_list.Count; i++)
            {
                if (source_errors_list[i].is_ok == false)
                {
                    string shrt_desc = "Ошибка обработки вх. файла " + source_errors_list[i].out_file_short;
                    string transport = source_errors_list[i].att_file_short;
                    // The transport label joins the archive and transport names with "/", for
                    // example "A.ARJ/B.ARJ", and uses whichever one is present when only one is
                    // set.
                    if (source_errors_list[i].trasn_file_short != "")
                    {
                        if (!string.IsNullOrEmpty(transport)) transport += "/";
                        transport += source_errors_list[i].trasn_file_short;
                    }
                    if (transport != "")
                    {
                        shrt_desc = shrt_desc + " из " + transport;
                    }
                    shrt_desc = shrt_desc + ":" + "\r\n" + source_errors_list[i].err_msg;

                    // Errors flagged need_db_backup produce an event that carries the file path.
                    // Its folder is the original source folder for a direct file, or the archive's
                    // folder for an extracted entry. Other errors produce a description-only event
                    // with a postfix naming the file.
                    if (source_errors_list[i].need_db_backup)
                    {
                        REventRuleFileError newEv = new REventRuleFileError(fr, wc,
                                shrt_desc, source_errors_list[i].real_file_path);
                        if (source_errors_list[i].att_file_full == "")
                        {
                            newEv.set_fns_mode(source_errors_list[i].source_file_dir);
                        }
                        else
                        {
                            newEv.set_fns_mode(Path.GetDirectoryName(source_errors_list[i].att_file_full));
                        }
                        resultErrors.Add(newEv);
                    }
                    else
                    {
                        REventRuleFileError newEv = new REventRuleFileError(fr, wc, shrt_desc);
                        newEv.set_postfix(" ошибка обработки " + source_errors_list[i].out_file_short);
                        resultErrors.Add(newEv);
                    }

                    List<string> m1 = new List<string>();
                    List<string> m2 = new List<string>();
                    string er_txt = source_errors_list[i].err_msg;
                    if (er_txt.ToUpper().IndexOf(source_errors_list[i].out_file_short.ToUpper()) == -1)
                    {
                        er_txt = "Ошибка обработки " + source_errors_list[i].out_file_short + ": " + er_txt;
                    }
                    m1.Add(er_txt);
                    m2.Add(source_errors_list[i].out_file_short);

                    // Each remaining error is also mailed separately to every notifier, carrying
                    // its own transport name and file name.
                    foreach (RCNotifyCb550 cb550Not in notifies)
                    {
                        cb550Not.send_notify_on_error(mailConfig,
                            m1, source_errors_list[i].trasn_file_short, m2);
                    }
                }
            }
            return resultErrors;
        }
        
    }


}
