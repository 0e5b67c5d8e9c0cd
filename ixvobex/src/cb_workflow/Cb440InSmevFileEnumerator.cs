/*
 * Scans the configured incoming XML folders for one message family, chosen by in_smev_mode and
 * paired with the _402, _403 or _6952 envelope types. It sorts each XML into an archive request
 * (CbaOutFile), an acknowledgement (CbaKvit21) or a rejection (CbaRejectResponse). Each file is
 * looked up first in the shared envelope cache TrGlobal.cba_envelope_dictionary; otherwise it is
 * parsed from disk and added to that cache. scan_cba_xml_in_dir rebuilds the per-scan sorted
 * lists, and prepare_root_in_dir calls it and then stages emulation files and request XML/zip
 * pairs from GUID-shaped subfolders into the input root. enum_files_by_mask, gated by the
 * dispatcher period or scan_always, returns the staged zips in portions, and the get_kvit21_*
 * methods hand out the ack and rejection lists. Scan durations feed statistics that set warning
 * texts, which check_on_notifyes publishes at most once per 24 hours per event type.
 */
using System;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using System.Xml;

using SevenZipExtractor;
using ixvobex;

namespace cb_workflow
{
    //получаем входные архивы, в том числе эталонные подтверждения
	public class Cb440InSmevFileEnumerator : RCFileEnumerator
    {
        #region sub_classes
        //представляет выходной файл из 440-П
        protected class CbaOutFile
        {
            /// <summary>
            /// Data of one incoming archive request. scan_cba_xml_in_dir stores the object in
            /// xml_msg_list under client_id, and prepare_root_in_dir looks it up by the short name
            /// of each GUID-shaped subfolder. client_id must therefore equal that folder name for
            /// the request ever to be staged.
            /// </summary>
            public String full_cba_path = "";
            public String client_id = "";
            /// <summary>
            /// Callers pass the attachment file name here (att_file_path from
            /// get_attachment_id_f_path, or att_block_short_name from a cached envelope), while
            /// short_arch_name receives the archive name. Only this field is lower-cased by the
            /// constructor.
            /// </summary>
            public String zip_arch_name_lc = "";
            public String short_arch_name = "";
            /// <summary>
            /// Raw SendingDate text exactly as read from the request; nothing in this class parses
            /// it.
            /// </summary>
            public String sending_date_st = "";

            /// <summary>
            /// Copies all five fields one by one; since strings are immutable, later assignments on
            /// either object do not affect the other.
            /// </summary>
            public CbaOutFile(CbaOutFile other)
            {
                full_cba_path = other.full_cba_path;
                client_id = other.client_id;
                zip_arch_name_lc = other.zip_arch_name_lc;
                short_arch_name = other.short_arch_name;
                sending_date_st = other.sending_date_st;
            }

            /// <summary>
            /// A null _zip_afn_lc throws NullReferenceException at ToLower; the other four strings
            /// are stored exactly as passed, null included.
            /// </summary>
            public CbaOutFile(String _full_f_path, String _client_id, String _zip_afn_lc, String afn_name, String send_date)
            {
                full_cba_path = _full_f_path;
                client_id = _client_id;
                zip_arch_name_lc = _zip_afn_lc.ToLower();
                short_arch_name = afn_name;
                sending_date_st = send_date;
            }

            /// <summary>
            /// True only when the attachment name is non-empty, differs from the archive name
            /// ignoring case, and has a 36-character body with dashes at 8, 13, 18, 23 and a .zip
            /// extension. Example: '0a1b2c3d-1111-2222-3333-444455556666.zip' with a different
            /// archive name gives true; 'AFN_x.zip' fails the mask and gives false.
            /// </summary>
            public bool is_ref_type_attachment() //нужно ли распаковывать во внутреннюю папку в КЭДО
            {
                //вложения не заполнены
                if (zip_arch_name_lc == "")
                {
                    return false;
                }
                //совпадает с архивом с персональными данными
                if (zip_arch_name_lc.ToLower() ==
                    short_arch_name.ToLower())
                {
                    // The attachment is the archive itself, compared case-insensitively, so no
                    // separate unpacking is requested.
                    return false;
                }

                // Only the last extension is split off: 'a.b.zip' gives body 'a.b' and extension
                // '.zip', and the body must still be exactly 36 characters.
                String short_ref_name_wo_ext =
                    Path.GetFileNameWithoutExtension(zip_arch_name_lc).ToLower();
                String short_ext = Path.GetExtension(zip_arch_name_lc).ToLower();

                //удовлетворяет маске
                if (short_ref_name_wo_ext.Length == 36 &&
                    short_ext.ToLower() == ".zip" &&
                    short_ref_name_wo_ext[8] == '-' &&
                    short_ref_name_wo_ext[13] == '-' &&
                    short_ref_name_wo_ext[18] == '-' &&
                    short_ref_name_wo_ext[23] == '-')
                {
                    // Only the length and the four dash positions are tested; the remaining 32
                    // characters may be anything.
                    return true;
                }
                return false;
            }

            //распаковка архива
            public void extract_zip_att_to_dir(String extract_dir)
            {
                // Unpacks the zip named zip_arch_name_lc, found in extract_dir, into that same
                // directory. A missing zip returns quietly, while an empty zip or any other
                // exception is logged with the zip path and never rethrown. zip_short is declared
                // outside the try so it can still be disposed after a failure.
                CRMyArj zip_short = null;
                string zip_short_full_path = Path.Combine(extract_dir, zip_arch_name_lc);
                try
                {
                    if (!File.Exists(zip_short_full_path))
                    {
                        return;
                    }

                    zip_short = new CRMyArj(zip_short_full_path, true, SevenZipFormat.Zip);

                    List<String> f_names;
                    // get_f_names fills f_names, and position i in that list is later passed to
                    // extract_file_by_num as the entry number. The loop therefore depends on both
                    // calls using the same entry order.
                    zip_short.get_f_names(out f_names, true);
                    if (f_names.Count == 0)
                    {
                        // An archive that lists no files is treated as an error: the exception is
                        // caught below and logged, and nothing is extracted.
                        throw new Exception("Архив не содержит внутри файлов!");
                    }
                    // The trailing separator keeps the prefix test from matching a sibling folder.
                    // With root '/in/abc', the path '/in/abcd/x' would pass a plain StartsWith but
                    // fails against '/in/abc/'.
                    String extract_root = Path.GetFullPath(extract_dir);
                    if (!extract_root.EndsWith(Path.DirectorySeparatorChar.ToString()))
                    {
                        extract_root += Path.DirectorySeparatorChar;
                    }
                    for (int i = 0; i < f_names.Count; i++)
                    {
                        // GetFullPath collapses '..' segments. An entry named '../x.xml' therefore
                        // resolves to the parent of extract_dir, fails the case-insensitive prefix
                        // test and is skipped instead of being written outside the folder.
                        String fpath = Path.GetFullPath(Path.Combine(extract_dir, f_names[i]));
                        if (!fpath.StartsWith(extract_root, StringComparison.OrdinalIgnoreCase))
                        {
                            continue;
                        }
                        // Any existing file at the target is removed before extraction;
                        // File.Delete does not throw when the file is absent.
                        File.Delete(fpath);
                        zip_short.extract_file_by_num(i, fpath);
                    }
                    // Disposing and nulling here keeps the check after the catch from disposing
                    // twice. If an exception is thrown mid-loop, zip_short stays set and is
                    // disposed there instead.
                    zip_short.dispose();
                    zip_short = null;
                }
                catch (Exception ex)
                {
                    new REvent(ex, zip_short_full_path).log();
                }
                if (zip_short != null)
                {
                    zip_short.dispose();
                }
            } //конец extract_zip_att_to_dir
        } //конец класса CbaOutFile

        //представляет входной отказ
        public class CbaRejectResponse
        {
            /// <summary>
            /// Rejection record stored in in_response_list under reply_to_client_id. A later
            /// rejection for the same client replaces an earlier one with no date comparison.
            /// </summary>
            public String full_response_path = "";
            public String reply_to_client_id = "";
            /// <summary>
            /// For file-parsed rejects this holds 'code - description' built in
            /// try_parse_cba_kvit_file; for cached ones it holds the envelope's response_msg.
            /// </summary>
            public String err_st_msg = "";
            public String send_date_st = "";

            public CbaRejectResponse(String _full_f_path, String _rep_cl_id, String _err_st_msg, String _send_date_st)
            {
                full_response_path = _full_f_path;
                reply_to_client_id = _rep_cl_id;

                err_st_msg = _err_st_msg;
                send_date_st = _send_date_st;
            }
        }

        //представляет входное подтверждение
        public class CbaKvit21
        {
            /// <summary>
            /// tran_file_id, smev_send_fault and related_afn_name are set only by the second
            /// constructor; the first leaves them at their defaults.
            /// </summary>
            public Int64 tran_file_id; //служебный формат - идентификатор транспортного файла эмулируемого входного архива
            public bool smev_send_fault; //служебный формат - имитация ошибки отправки при подтверждении исполненным

            /// <summary>
            /// The parsers set is_403_type for 403 acks and is_6952_type for 6952 acks; both stay
            /// false for acks of the 402 envelope type.
            /// </summary>
            public bool is_403_type;
            public bool is_6952_type;

            public String full_cba_path = "";
            public String reply_to_client_id = "";
            public String reply_to_zapros_id = "";
            public String related_afn_name = ""; //только для формата служебного эмулируемого архива

            //дата-время получения в банке
            public String st_date_time_poluch = "";
            public String short_kvit_name = ""; //короткое имя файла
            public String st_kod_obr = ""; //код обработки - 0 - успешно

            //дата-время
            public DateTime send_date = DateTime.MinValue;
            /// <summary>
            /// send_date is what scan_cba_xml_in_dir compares to keep the newest ack per client.
            /// send_date_st keeps the raw text and is assigned by the parser after construction.
            /// </summary>
            public String send_date_st = "";
            public String err_text = "";

            /// <summary>
            /// Builds an ack from a parsed file or cached envelope. st_kod is trimmed; then '00'
            /// becomes '0', and one leading zero is removed from any longer code: '05' gives '5',
            /// '007' gives '07', '0' stays '0'. A null st_kod leaves st_kod_obr empty.
            /// </summary>
            public CbaKvit21(String _full_f_path, String _rep_cl_id, String _rep_zapr_id,
                String st_dt_poluch, String st_kod, DateTime sd, bool _mode_403, bool _mode_6952)
            {
                full_cba_path = _full_f_path;
                reply_to_client_id = _rep_cl_id;
                reply_to_zapros_id = _rep_zapr_id;

                // For 6952 acks an empty receipt time is replaced by the send date formatted
                // 'yyyy.MM.dd HH:mm', but only when that date is known, i.e. not
                // DateTime.MinValue. Both 6952 parsers pass an empty receipt time, so this is its
                // only source in that format.
                if (st_dt_poluch == "" & _mode_6952 && sd != DateTime.MinValue)
                {
                    st_dt_poluch = sd.ToString("yyyy.MM.dd HH:mm");
                }

                st_date_time_poluch = st_dt_poluch;

                if (st_kod != null)
                {
                    st_kod_obr = st_kod.Trim();
                    // '00' is reduced first, so the next step sees a one-character code and leaves
                    // it as is.
                    if (st_kod_obr == "00")
                    {
                        st_kod_obr = "0";
                    }
                    if (st_kod_obr.Length > 1 && st_kod_obr[0] == '0')
                    {
                        st_kod_obr = st_kod_obr.Remove(0, 1);
                    }
                }
                // Path.GetFileName keeps the last path component, e.g. 'a/b/kvit.xml' gives
                // 'kvit.xml'.
                short_kvit_name = Path.GetFileName(full_cba_path);

                send_date = sd;


                is_403_type = _mode_403;
                is_6952_type = _mode_6952;
            }

            /// <summary>
            /// Builds an ack for an emulated archive. The code is only trimmed, so '05' stays '05';
            /// path, send date and type flags keep their defaults.
            /// </summary>
            public CbaKvit21(String _related_afn_name, Int64 _tr_id, String client_id, String zapr_id, String current_res, bool _smev_send_fault)
            {
                related_afn_name = _related_afn_name;
                tran_file_id = _tr_id;
                reply_to_client_id = client_id;
                reply_to_zapros_id = zapr_id;

                if (current_res != null)
                {
                    st_kod_obr = current_res.Trim();
                }
                smev_send_fault = _smev_send_fault;
            }

            /// <summary>
            /// True for acks built in 403 or 6952 mode; false for acks of the 402 envelope type,
            /// where both flags are false.
            /// </summary>
            public bool is_error_more_zero_type()
            {
                if (is_403_type || is_6952_type)
                {
                    return true;
                }
                return false;
            } //конец is_error_more_zero_type
        } //конец класса CbaKvit21

        #endregion sub_classes

        /// <summary>
        /// Age limit in days for acks parsed from disk. With 10, an ack whose SendingDate date part
        /// is 11 days before now is reported to the envelope dictionary as obsolete and dropped.
        /// The field is public and static, so a change applies to every instance.
        /// </summary>
        public static int cba_kvit_20_days_active = 10; //подтверждения менее 10 дней актуальны

        /// <summary>
        /// Archive requests of the current scan, keyed by client_id. scan_cba_xml_in_dir replaces
        /// all five lists at its start, and a later file with the same client_id overwrites an
        /// earlier one.
        /// </summary>
        protected SortedList<String, CbaOutFile> xml_msg_list = new SortedList<string, CbaOutFile>();

        //295 ФНС
        protected SortedList<String, CbaKvit21> in_kvits_list = new SortedList<string, CbaKvit21>();

        //403 ФНС
        protected SortedList<String, CbaKvit21> in_kvits_list_403 = new SortedList<string, CbaKvit21>();

        //6952-у ФНС
        protected SortedList<String, CbaKvit21> in_kvits_list_6952 = new SortedList<string, CbaKvit21>();

        /// <summary>
        /// Rejections from every mode go into this one list, and all three get_kvit21_* methods
        /// return this same instance.
        /// </summary>
        protected SortedList<String, CbaRejectResponse> in_response_list = new SortedList<string, CbaRejectResponse>();

        protected RCFnsConfig fns_conf;
        /// <summary>
        /// Set for temporary or single-call rules. It overrides a declined dispatcher run, lifts
        /// the max_portion cap, and lets enum_files_by_mask go on past staging in background mode.
        /// </summary>
        protected bool scan_always;
        /// <summary>
        /// In background mode, requests are not stored in xml_msg_list and prepare_root_in_dir
        /// stops after the scan, so only acks and rejections are collected.
        /// </summary>
        protected bool background_mode;
        /// <summary>
        /// Maximum number of zips one enum_files_by_mask call returns unless scan_always is set.
        /// </summary>
        public const int max_portion = 100;
        protected long rule_id;
        /// <summary>
        /// Chooses the message family: FNS_IN_SORT_SMEV, FNS_IN_SORT_SMEV_403 or
        /// FNS_IN_SORT_SMEV_6952. It decides the scanned directories, the XML element names, the
        /// file masks and which ack list gets filled.
        /// </summary>
        private EFns440OptInArchSorting in_smev_mode;
        protected RCWorkContext work_context;

        #region vars_emul
        /// <summary>
        /// Emulation lists: the parsers add requests and acks carrying the fixed request ids the
        /// code marks as emulation, and those files are never returned as real requests or acks.
        /// prepare_root_in_dir prunes the request lists and copies the ack files.
        /// scan_cba_xml_in_dir does not reset these lists.
        /// </summary>
        public List<RCFileTuple> emul_in_ens_403_cba_request = new List<RCFileTuple>();
        public List<RCFileTuple> emul_in_ens_402_cba_request = new List<RCFileTuple>();
        protected List<RCFileTuple> emul_in_ens_403_cba_ack = new List<RCFileTuple>();
        protected List<RCFileTuple> emul_in_ens_402_cba_ack = new List<RCFileTuple>();
        protected List<RCFileTuple> emul_in_ens_6952_cba_ack = new List<RCFileTuple>();
        public List<RCFileTuple> emul_in_ens_6952_cba_request = new List<RCFileTuple>();
        #endregion vars_emul

        /// <summary>
        /// Warning texts set when the scan statistics report the time limit exceeded and read by
        /// check_on_notifyes. Nothing in this class resets them, so each later check_on_notifyes
        /// call considers them again.
        /// </summary>
        protected String in_cba_dir_warn_scan_message = "";
        protected String in_arch_dir_warn_scan_message = "";
        /// <summary>
        /// Passed to RCSmevInReqDispatcher.try_run_smev_by_rule_id on every scan attempt.
        /// </summary>
        protected bool smev_req_disp;

        //констркутор
        public Cb440InSmevFileEnumerator(RCFnsConfig fns440_conf, RCWorkContext _w_c, bool is_back_grd_mode, 
            EFns440OptInArchSorting _in_smev_mode, bool display_smev_reqs)
        {
            // Rule state is read from the work context once, here; the bool and id copies do not
            // follow later changes to the rule.
            smev_req_disp = display_smev_reqs;
            work_context = _w_c;
            bool rule_temporary = work_context.get_rule_is_temporary();
            bool rule_is_single_call = work_context.get_rule_is_single_call();
            fns_conf = fns440_conf;

            //одиночный вызов всегда сканируем без кэша
            scan_always = rule_temporary | rule_is_single_call;
            background_mode = is_back_grd_mode;
            rule_id = work_context.get_curr_rule_id_long();
            in_smev_mode = _in_smev_mode;
        }

        //тип из b_work_event для входных каталогов
        protected EnWeElType get_we_el_type_for_in_cba_dir()
        {
            // Picks the event type under which check_on_notifyes stores the input-folder warning,
            // comparing the first configured directory of each family. When families share a
            // folder the shared type wins, so that folder is throttled once. Example: in 6952 mode
            // with the 391 and 6952 directories both '/in/x' it returns the SMEV type; with only
            // 403 and 6952 equal it returns the SMEV403 type.
            String s_dir_in_391 = fns_conf.get_fns_cba_in_xml(0);
            String s_dir_in_403 = fns_conf.get_smev_ens403_cba_in_xml(0);
            String s_dir_in_6952 = fns_conf.get_smev_6952_cba_in_xml(0);
            
            if (in_smev_mode == EFns440OptInArchSorting.FNS_IN_SORT_SMEV_6952)
            {
                //выбор 6952 ФНС только одного типа сообщения
                //приоритет ФНС ЕНС - общая папка
                if (s_dir_in_391 != "" && s_dir_in_6952 != "" && s_dir_in_391 == s_dir_in_6952)
                {
                    return EnWeElType.EN_WE_EL_TYPE_RCOLL_INTERNAL_CHECK_SMEV_CBA_IN_DIR_SIZE;
                }

                // This compares even empty values, so in 6952 mode with neither a 403 nor a 6952
                // directory configured the SMEV403 type is returned.
                if (s_dir_in_403 == s_dir_in_6952)
                {
                    return EnWeElType.EN_WE_EL_TYPE_RCOLL_INTERNAL_CHECK_SMEV403_CBA_IN_DIR_SIZE;
                }

                return EnWeElType.EN_WE_EL_TYPE_RCOLL_INTERNAL_CHECK_SMEV6952_CBA_IN_DIR_SIZE;
            }

            // Outside 6952 mode, equal 391 and 403 folders give the SMEV type. Otherwise both
            // branches map the modes the same way, SMEV to SMEV and 403 to SMEV403, and any other
            // mode falls through to the SMEV type.
            if (s_dir_in_391 != "" && s_dir_in_403 != "")
            {
                if (s_dir_in_391 == s_dir_in_403)
                {
                    return EnWeElType.EN_WE_EL_TYPE_RCOLL_INTERNAL_CHECK_SMEV_CBA_IN_DIR_SIZE;
                }

                //приоритет ФНС ЕНС - общая папка
                if (in_smev_mode == EFns440OptInArchSorting.FNS_IN_SORT_SMEV)
                {
                    return EnWeElType.EN_WE_EL_TYPE_RCOLL_INTERNAL_CHECK_SMEV_CBA_IN_DIR_SIZE;
                }
                else if (in_smev_mode == EFns440OptInArchSorting.FNS_IN_SORT_SMEV_403)
                {
                    return EnWeElType.EN_WE_EL_TYPE_RCOLL_INTERNAL_CHECK_SMEV403_CBA_IN_DIR_SIZE;
                }
            }
            else
            {
                //приоритет ФНС ЕНС
                if (in_smev_mode == EFns440OptInArchSorting.FNS_IN_SORT_SMEV)
                {
                    return EnWeElType.EN_WE_EL_TYPE_RCOLL_INTERNAL_CHECK_SMEV_CBA_IN_DIR_SIZE;
                }
                else if (in_smev_mode == EFns440OptInArchSorting.FNS_IN_SORT_SMEV_403)
                {
                    return EnWeElType.EN_WE_EL_TYPE_RCOLL_INTERNAL_CHECK_SMEV403_CBA_IN_DIR_SIZE;
                }
            }
            return EnWeElType.EN_WE_EL_TYPE_RCOLL_INTERNAL_CHECK_SMEV_CBA_IN_DIR_SIZE;
        } //конец get_we_el_type_for_in_cba_dir

        //парсим каждый файл квитанция из кэша
        protected bool try_parse_cba_kvit_file_dict_envelope(CbSmevCbaEnvelopeBase envelope_base, out CbaKvit21 kvit_21,
            out CbaRejectResponse rej_resp, bool mode_403, bool mode_6952)
        {
            // Turns a cached envelope into an ack or rejection without reading the file. It
            // returns true with rej_resp for a reject envelope, or true with kvit_21 for an ack of
            // the family set by mode_403/mode_6952. Other envelopes, emulation acks (recorded in
            // the emul lists) and 402/403 acks lacking a receipt time give false. Exceptions are
            // logged and also give false.
            kvit_21 = null;
            rej_resp = null;

            CbSmevCbaInAckResponse cb_sm_cba_resp = null;
            CbSmevCbaInReject cb_sm_in_reject = null;

            String client_id = "";
            String zapros_id = "";
            String st_date_time = "";
            String kod_obr = "";
            String err_msg = "";

            DateTime d_dt = DateTime.MinValue;
            String st_smev_date_send = "";

            try
            {
                String st_txt_date = envelope_base.st_date_time_smev;

                // Only the first 10 characters are parsed by read_date_time_type3. Shorter text
                // leaves d_dt at DateTime.MinValue, so the ack never replaces a dated ack for the
                // same client.
                if (st_txt_date.Length >= 10)
                {
                    d_dt = xml_utils.read_date_time_type3(st_txt_date.Substring(0, 10));
                }

                st_smev_date_send = st_txt_date;

                // is_response_440_fns decides the cast to CbSmevCbaInAckResponse, while a reject
                // is recognised by envelope type. A failed 'as' cast gives null and ends in false
                // below.
                if (envelope_base.is_response_440_fns())
                {
                    cb_sm_cba_resp = envelope_base as CbSmevCbaInAckResponse;
                }
                else if (envelope_base.get_env_type == EnSmevEnvelopeType.ENV_SMEV_REQUEST_REJECT)
                {
                    cb_sm_in_reject = envelope_base as CbSmevCbaInReject;

                    // A matching reject returns true in any mode, whatever mode_403 and mode_6952
                    // say; a reject envelope of another class returns false.
                    if (cb_sm_in_reject != null)
                    {
                        rej_resp = new CbaRejectResponse(cb_sm_in_reject.full_cba_f_name,
                            cb_sm_in_reject.reply_to_client_id,
                            cb_sm_in_reject.response_msg,
                            cb_sm_in_reject.st_date_time_smev);

                        return true;
                    }
                }

                if (cb_sm_cba_resp == null)
                {
                    return false;
                }

                client_id = cb_sm_cba_resp.reply_to_client_id;

                // In 6952 mode the full timestamp replaces the date-only value when it parses, so
                // acks from the same day are still ordered by time.
                if (in_smev_mode == EFns440OptInArchSorting.FNS_IN_SORT_SMEV_6952)
                {
                    DateTime d_time = xml_utils.read_date_time_xml_smev(st_txt_date);
                    if (d_time != DateTime.MinValue)
                    {
                        d_dt = d_time; //32db разбор конверта
                    }
                }

                zapros_id = cb_sm_cba_resp.elem_zapros_id;
                kod_obr = cb_sm_cba_resp.elem_kod_obr;
                err_msg = cb_sm_cba_resp.elem_err_msg;

                // 402 acks are accepted only when neither flag is set and 403 acks only with
                // mode_403. A 402 envelope read in 403 mode falls through to the 6952 test and
                // then returns false.
                if (((cb_sm_cba_resp.get_env_type == EnSmevEnvelopeType.ENV_SMEV_IN_ARCH_RESPONSE_ENS_402) && 
                    !mode_403 && !mode_6952) ||
                    ((cb_sm_cba_resp.get_env_type == EnSmevEnvelopeType.ENV_SMEV_IN_ARCH_RESPONSE_ENS_403) & mode_403))
                {
                    //295 ФНС
                    st_date_time = cb_sm_cba_resp.elem_st_date_time;

                    // A 402/403 ack without a receipt time is dropped before the emulation test,
                    // so it is not recorded as emulation either.
                    if (st_date_time == "")
                    {
                        return false;
                    }
                    // Emulation acks are added to the emul ack list of their format, paired with
                    // kod_obr, and return false so they never reach the ack lists.
                    if (zapros_id == "00000000-0000-0000-0000-000000000001")
                    {
                        if (mode_403)
                        {
                            emul_in_ens_403_cba_ack.Add(new RCFileTuple(cb_sm_cba_resp.full_cba_f_name, kod_obr));
                        }
                        else
                        {
                            emul_in_ens_402_cba_ack.Add(new RCFileTuple(cb_sm_cba_resp.full_cba_f_name, kod_obr));
                        }

                        return false; //подтверждения эмуляции не включаем
                    }
                    else
                    {
                        // The ack keeps mode_403 as its type flag. err_text and the raw send date
                        // are assigned after construction because the constructor takes no
                        // parameters for them.
                        kvit_21 =
                        new CbaKvit21(cb_sm_cba_resp.full_cba_f_name, client_id, zapros_id, st_date_time, kod_obr, d_dt, mode_403, false);
                        kvit_21.err_text = err_msg;
                        kvit_21.send_date_st = st_smev_date_send;
                        return true;
                    }
                }
                else if ((cb_sm_cba_resp.get_env_type == EnSmevEnvelopeType.ENV_SMEV_IN_ARCH_RESPONSE_6952) & mode_6952)
                {
                    //6952-П ФНС
                    if (zapros_id == "00000000-0000-0000-0000-000000000001" ||
                        zapros_id == "00000000-0000-0000-0000-000000000002")
                    {
                        // 6952 treats two fixed request ids as emulation, while the 402/403 path
                        // above treats only one.
                        emul_in_ens_6952_cba_ack.Add(new RCFileTuple(cb_sm_cba_resp.full_cba_f_name, kod_obr));
                        return false; //подтверждения эмуляции не включаем
                    }
                    else
                    {
                        // st_date_time is still empty here, so the constructor fills the receipt
                        // time from d_dt when that date is known.
                        kvit_21 =
                            new CbaKvit21(cb_sm_cba_resp.full_cba_f_name, client_id, zapros_id, st_date_time, kod_obr, d_dt, false, true);
                        kvit_21.err_text = err_msg;
                        kvit_21.send_date_st = st_smev_date_send;
                        return true;
                    }

                }
            }
            catch (Exception Ex)
            {
                // Any exception while reading the envelope is logged, and false is returned with
                // both outputs null.
                new REventException(Ex).log();
            }
            return false;
        } //конец try_parse_cba_kvit_file_dict_envelope

        //парсим каждый файл квитанция из файла
        protected bool try_parse_cba_kvit_file(String kvit_full_path, out CbaKvit21 kvit_21,
            out CbaRejectResponse rej_resp, bool mode_403, bool mode_6952)
        {
            // Parses an ack or rejection XML from disk and registers it in the envelope cache, so
            // later scans go through try_parse_cba_kvit_file_dict_envelope. replyToClientId and
            // SendingDate are required, and a SendingDate older than cba_kvit_20_days_active days
            // marks the file obsolete. Unlike the cache variant, exceptions here are swallowed
            // without logging.
            kvit_21 = null;
            rej_resp = null;

            String zapros_id = "";
            String client_id = "";
            String st_date_time_val = "";
            String kod_obr = "";
            String err_msg = "";

            String st_arch_sent_date = "";

            try
            {
                XmlDocument xml_kvit_doc = new XmlDocument();
                // With XmlResolver set to null, the loader does not resolve external entities or
                // DTD references.
                xml_kvit_doc.XmlResolver = null;
                xml_kvit_doc.Load(kvit_full_path);
                DateTime d_dt = DateTime.MinValue;

                // GetElementsByTagName with namespace '*' matches the local name in any namespace,
                // and only the first match is used.
                XmlNodeList xml_sender_id_nodes = xml_kvit_doc.GetElementsByTagName("replyToClientId", "*");
                if (xml_sender_id_nodes.Count > 0)
                {
                    client_id = xml_sender_id_nodes[0].InnerText.Trim();
                }
                else
                {
                    // Without replyToClientId the file is neither ack nor rejection, and nothing
                    // is cached.
                    return false;
                }


                xml_sender_id_nodes = xml_kvit_doc.GetElementsByTagName("SendingDate", "*");
                if (xml_sender_id_nodes.Count > 0)
                {
                    String st_val = xml_sender_id_nodes[0].InnerText.Trim();

                    // The age test uses the first 10 characters only. Shorter text skips both the
                    // date and the obsolete check, leaving d_dt at MinValue.
                    if (st_val.Length >= 10)
                    {
                        d_dt = xml_utils.read_date_time_type3(st_val.Substring(0, 10));
                        //слишком старые
                        if (d_dt.AddDays(cba_kvit_20_days_active) < DateTime.Now)
                        {
                            // Files that are too old are recorded as obsolete in the shared
                            // dictionary and are not cached as envelopes.
                            TrGlobal.cba_envelope_dictionary.add_new_absolete_cba_path(kvit_full_path);

                            return false;
                        }
                    }

                    st_arch_sent_date = st_val;

                    //32db 6952-П
                    if (in_smev_mode == EFns440OptInArchSorting.FNS_IN_SORT_SMEV_6952)
                    {
                        DateTime d_time = xml_utils.read_date_time_xml_smev(st_val);
                        if (d_time != DateTime.MinValue)
                        {
                            d_dt = d_time; //32db разбор конверта
                        }
                    }
                }
                else
                {
                    // A missing SendingDate also returns false without caching.
                    return false;
                }

                // DOCBNK440PResponse is the response element for 6952, DOCVZBANKResponse for 402
                // and 403. Exactly one is required; zero or several fall through to the rejection
                // check.
                if (mode_6952)
                {
                    xml_sender_id_nodes = xml_kvit_doc.GetElementsByTagName("DOCBNK440PResponse", "*");
                }
                else
                {
                    xml_sender_id_nodes = xml_kvit_doc.GetElementsByTagName("DOCVZBANKResponse", "*");
                }

                String detect_ns = "";
                if (xml_sender_id_nodes.Count == 1 && !mode_6952)
                {
                    //295 ФНС

                    XmlNode vz_resp_node = xml_sender_id_nodes[0];
                    // The version is found by scanning attribute values, such as a namespace
                    // declaration, for a known prefix. 4.0.2 is accepted only without mode_403 and
                    // 4.0.3 only with it, so a version of the other format returns false.
                    foreach (XmlAttribute att in vz_resp_node.Attributes)
                    {
                        if (att.Value.Trim().StartsWith("urn://x-artefacts-fns-docvzbank/root/313-21/4.0.2") && !mode_403)
                        {
                            detect_ns = att.Value.Trim();
                            break;
                        }
                        else if (att.Value.Trim().StartsWith("urn://x-artefacts-fns-docvzbank/root/313-21/4.0.3") & mode_403)
                        {
                            detect_ns = att.Value.Trim();
                            break;
                        }
                    }

                    // No recognised version prefix on the response element: false, and the
                    // rejection check is not reached.
                    if (detect_ns == "")
                    {
                        return false;
                    }

                    // ДатаВремяПолуч, ИдЗапрос and КодОбр are all required, and any missing one
                    // returns false without caching. ТекстОшиб is optional and stays empty when
                    // absent.
                    if (vz_resp_node.Attributes["ДатаВремяПолуч"] != null)
                    {
                        st_date_time_val = vz_resp_node.Attributes["ДатаВремяПолуч"].Value.Trim();
                    }
                    else
                    {
                        return false;
                    }
                    if (vz_resp_node.Attributes["ИдЗапрос"] != null)
                    {
                        zapros_id = vz_resp_node.Attributes["ИдЗапрос"].Value.Trim();
                    }
                    else
                    {
                        return false;
                    }

                    if (vz_resp_node.Attributes["КодОбр"] != null)
                    {
                        kod_obr = vz_resp_node.Attributes["КодОбр"].Value.Trim();
                    }
                    else
                    {
                        return false;
                    }

                    if (vz_resp_node.Attributes["ТекстОшиб"] != null)
                    {
                        err_msg = vz_resp_node.Attributes["ТекстОшиб"].Value.Trim();
                    }

                    //эмуляция - добавляем в кэш кэш эмулированных файлов квитанции
                    if (zapros_id == "00000000-0000-0000-0000-000000000001")
                    {
                        // Emulation acks are still cached under the 402 or 403 envelope type and
                        // recorded in the emulation list, but the method returns false.
                        if (mode_403)
                        {
                            TrGlobal.cba_envelope_dictionary.try_add_new_envelope(new CbSmevCbaInAckResponse(
                            EnSmevEnvelopeType.ENV_SMEV_IN_ARCH_RESPONSE_ENS_403,
                            kvit_full_path, client_id, zapros_id, kod_obr, err_msg, st_date_time_val, st_arch_sent_date));
                            emul_in_ens_403_cba_ack.Add(new RCFileTuple(kvit_full_path, kod_obr));
                        }
                        else
                        {
                            TrGlobal.cba_envelope_dictionary.try_add_new_envelope(new CbSmevCbaInAckResponse(
                            EnSmevEnvelopeType.ENV_SMEV_IN_ARCH_RESPONSE_ENS_402,
                            kvit_full_path, client_id, zapros_id, kod_obr, err_msg, st_date_time_val, st_arch_sent_date));
                            emul_in_ens_402_cba_ack.Add(new RCFileTuple(kvit_full_path, kod_obr));
                        }

                        return false; //подтверждения эмуляции не включаем
                    }
                    else
                    {
                        if (mode_403)
                        {
                            // Real acks are cached before the CbaKvit21 is built, so the next scan
                            // rebuilds the same fields through the cache path.
                            TrGlobal.cba_envelope_dictionary.try_add_new_envelope(new CbSmevCbaInAckResponse(
                            EnSmevEnvelopeType.ENV_SMEV_IN_ARCH_RESPONSE_ENS_403,
                            kvit_full_path, client_id, zapros_id, kod_obr, err_msg, st_date_time_val, st_arch_sent_date));
                        }
                        else
                        {
                            TrGlobal.cba_envelope_dictionary.try_add_new_envelope(new CbSmevCbaInAckResponse(
                            EnSmevEnvelopeType.ENV_SMEV_IN_ARCH_RESPONSE_ENS_402,
                            kvit_full_path, client_id, zapros_id, kod_obr, err_msg, st_date_time_val, st_arch_sent_date));
                        }

                        kvit_21 =
                        new CbaKvit21(kvit_full_path, client_id, zapros_id, st_date_time_val, kod_obr, d_dt, mode_403, false);

                        kvit_21.err_text = err_msg;
                        kvit_21.send_date_st = st_arch_sent_date;

                        return true;
                    }

                }
                else if (xml_sender_id_nodes.Count == 1 & mode_6952)
                {
                    //6952-П ФНС
                    XmlNode vz_resp_node = xml_sender_id_nodes[0];
                    // 6952 accepts only the docbnk440p 4.0.1 prefix and reads no receipt time.
                    // st_date_time_val therefore stays empty in both the cached envelope and the
                    // ack.
                    foreach (XmlAttribute att in vz_resp_node.Attributes)
                    {
                        //32db 6952-П
                        if (att.Value.Trim().StartsWith("urn://x-artefacts-fns-docbnk440p/root/314-09/4.0.1"))
                        {
                            detect_ns = att.Value.Trim();
                            break;
                        }
                    }

                    if (detect_ns == "")
                    {
                        return false;
                    }

                    if (vz_resp_node.Attributes["ИдЗапрос"] != null)
                    {
                        zapros_id = vz_resp_node.Attributes["ИдЗапрос"].Value.Trim();
                    }
                    else
                    {
                        return false;
                    }

                    if (vz_resp_node.Attributes["КодОбр"] != null)
                    {
                        kod_obr = vz_resp_node.Attributes["КодОбр"].Value.Trim();
                    }
                    else
                    {
                        return false;
                    }

                    if (vz_resp_node.Attributes["ТекстОшиб"] != null)
                    {
                        err_msg = vz_resp_node.Attributes["ТекстОшиб"].Value.Trim();
                    }

                    //эмуляция - добавляем в кэш кэш эмулированных файлов квитанции
                    if (zapros_id == "00000000-0000-0000-0000-000000000001" || 
                        zapros_id == "00000000-0000-0000-0000-000000000002")
                    {
                        TrGlobal.cba_envelope_dictionary.try_add_new_envelope(new CbSmevCbaInAckResponse(
                        EnSmevEnvelopeType.ENV_SMEV_IN_ARCH_RESPONSE_6952,
                        kvit_full_path, client_id, zapros_id, kod_obr, err_msg, st_date_time_val, st_arch_sent_date));

                        emul_in_ens_6952_cba_ack.Add(new RCFileTuple(kvit_full_path, kod_obr));

                        return false; //подтверждения эмуляции не включаем
                    }
                    else
                    {
                        kvit_21 =
                            new CbaKvit21(kvit_full_path, client_id, zapros_id, st_date_time_val, kod_obr, d_dt, false, true);

                        kvit_21.err_text = err_msg;
                        // Here the envelope is cached after the ack is built; the data stored is
                        // the same as in the 402/403 path.
                        kvit_21.send_date_st = st_arch_sent_date;

                        //добавляем в кэш квитанции
                        TrGlobal.cba_envelope_dictionary.try_add_new_envelope(new CbSmevCbaInAckResponse(
                        EnSmevEnvelopeType.ENV_SMEV_IN_ARCH_RESPONSE_6952,
                        kvit_full_path, client_id, zapros_id, kod_obr, err_msg, st_date_time_val, st_arch_sent_date));

                        return true;
                    }
                }

                //отказ, возможно, есть
                xml_sender_id_nodes = xml_kvit_doc.GetElementsByTagName("rejects", "*");

                // Reached only when the response element count is not exactly one. A 'rejects'
                // element then makes the file a rejection in any mode, keyed by replyToClientId.
                if (xml_sender_id_nodes.Count > 0)
                {
                    XmlNode rejects_node = xml_sender_id_nodes[0];
                    String err_msg_val = "";
                    String err_code_val = "";

                    for (int i = 0; i < rejects_node.ChildNodes.Count; i++)
                    {
                        // Child names are matched with Contains, so a prefixed name such as
                        // 'ns:code' also matches; if several children match, the last one wins.
                        XmlElement curr_el = (XmlElement)(rejects_node.ChildNodes[i]);

                        if (curr_el.Name.Contains("code"))
                        {
                            err_code_val = curr_el.InnerText.Trim();
                        }
                        if (curr_el.Name.Contains("description"))
                        {
                            err_msg_val = curr_el.InnerText.Trim();
                        }

                    }//конец перечисления по дочерним элементам
                    // Joined as 'code - description', with the separator only when both parts are
                    // non-empty: code 'E1' and description 'bad' give 'E1 - bad', code alone gives
                    // 'E1'.
                    String msg_text = err_code_val;
                    if (msg_text != "" && err_msg_val != "")
                    {
                        msg_text += " - ";
                    }
                    msg_text += err_msg_val;

                    TrGlobal.cba_envelope_dictionary.try_add_new_envelope(new CbSmevCbaInReject(
                        kvit_full_path, client_id, msg_text, st_arch_sent_date));

                    // Returns true with only rej_resp set; kvit_21 stays null.
                    rej_resp = new CbaRejectResponse(kvit_full_path, client_id, msg_text, st_arch_sent_date);

                    return true;

                }

                //если доходит сюда - ошибка, но смысла обратного вызова нет
                return false;

            }
            catch (Exception) { }
            // Load and parse errors end here, so an unreadable file simply counts as no ack.
            return false;
        } //конец try_parse_cba_kvit_file

        //парсим каждый кэшируемый файл XML который может содержать наш входной архив
        protected CbaOutFile try_parse_cba_file_dict_envelope(CbSmevCbaEnvelopeBase env_base)
        {
            // Rebuilds a CbaOutFile from a cached request envelope without opening the file. It
            // returns null for non-request envelopes, for envelope types that do not match
            // in_smev_mode, and for emulation requests, which go to the matching emul request list
            // instead.
            String client_id = "";
            String att_id = "";
            String zip_arch_name = "";
            String zapros_id_val = "";
            String st_val = "";

            try
            {
                CbSmevCbaInArchRequest in_cba_arch_req = env_base as CbSmevCbaInArchRequest;
                if (in_cba_arch_req == null)
                {
                    return null;
                }

                // The cached envelope type must match in_smev_mode exactly, so an envelope cached
                // by an instance of another mode is ignored here.
                if (in_smev_mode == EFns440OptInArchSorting.FNS_IN_SORT_SMEV_403 &&
                    in_cba_arch_req.get_env_type != EnSmevEnvelopeType.ENV_SMEV_IN_ARCH_REQUEST_ENS_403)
                {
                    return null;
                }
                if (in_smev_mode == EFns440OptInArchSorting.FNS_IN_SORT_SMEV &&
                    in_cba_arch_req.get_env_type != EnSmevEnvelopeType.ENV_SMEV_IN_ARCH_REQUEST_ENS_402)
                {
                    return null;
                }

                if (in_smev_mode == EFns440OptInArchSorting.FNS_IN_SORT_SMEV_6952 &&
                    in_cba_arch_req.get_env_type != EnSmevEnvelopeType.ENV_SMEV_IN_ARCH_REQUEST_6952)
                {
                    return null;
                }

                client_id = in_cba_arch_req.client_id;
                //дата в элементе SendingDate
                st_val = in_cba_arch_req.st_date_time_smev;

                //идентификатор запроса
                zapros_id_val = in_cba_arch_req.element_zapr_id;

                //файл из вложения
                zip_arch_name = in_cba_arch_req.element_arch_short_name;
                //идентификатор блока персональных данных
                att_id = in_cba_arch_req.att_block_short_name;

                //если тестовая квитанция - только для завtирающих, не включаем в список готовых ответить
                if (in_smev_mode == EFns440OptInArchSorting.FNS_IN_SORT_SMEV_403)
                {
                    if (zapros_id_val == "00000000-0000-0000-0000-000000000001")
                    {
                        emul_in_ens_403_cba_request.Add(new RCFileTuple(in_cba_arch_req.full_cba_f_name));

                        return null;
                    }

                    // 403 requires both the attachment and archive names, 402 requires client id
                    // and attachment name, and 6952 returns every non-emulation request. When a
                    // requirement fails, the method ends with null.
                    if (att_id != "" && zip_arch_name != "")
                    {
                        return new CbaOutFile(in_cba_arch_req.full_cba_f_name, client_id,
                        att_id, zip_arch_name, st_val);
                    }
                }
                else if (in_smev_mode == EFns440OptInArchSorting.FNS_IN_SORT_SMEV)
                {
                    if (zapros_id_val == "00000000-0000-0000-0000-000000000001")
                    {
                        emul_in_ens_402_cba_request.Add(new RCFileTuple(in_cba_arch_req.full_cba_f_name));

                        return null;
                    }

                    if (client_id != "" && att_id != "")
                    {
                        return new CbaOutFile(in_cba_arch_req.full_cba_f_name, client_id,
                        att_id, zip_arch_name, st_val);
                    }
                }
                //6952-п
                else if (in_smev_mode == EFns440OptInArchSorting.FNS_IN_SORT_SMEV_6952)
                {
                    //пропускаем эмуляцию
                    if (zapros_id_val == "00000000-0000-0000-0000-000000000001" ||
                        zapros_id_val == "00000000-0000-0000-0000-000000000002")
                    {
                        emul_in_ens_6952_cba_request.Add(new RCFileTuple(in_cba_arch_req.full_cba_f_name));

                        return null;
                    }

                    return new CbaOutFile(in_cba_arch_req.full_cba_f_name, client_id,
                    att_id, zip_arch_name, st_val);

                }
            }
            catch (Exception) { }

            return null;
        } //конец try_parse_cba_file_dict_envelope

        /// <summary>
        /// Scans every AttachmentHeader and returns the first one whose Id and filePath children
        /// are both non-empty, with filePath cut to its file name ('dir/x.zip' gives 'x.zip'). Both
        /// outputs are reset per header. If no header has both, they end with the last header's
        /// partial values, or empty when there are no headers.
        /// </summary>
        public static void get_attachment_id_f_path(XmlDocument xmlDocument, 
            out String att_id, out String att_file_path)
        {
            att_id = "";
            att_file_path = "";
            XmlNodeList header_list = xmlDocument.GetElementsByTagName("AttachmentHeader", "*");

            for (int i = 0; i < header_list.Count; i++) //возможно, не единственный - переберем файлы
            {
                att_id = "";
                att_file_path = "";

                XmlNode curr_n_header = header_list[i];

                for (int j = 0; j < curr_n_header.ChildNodes.Count; j++)
                {
                    XmlElement curr_header_el = (XmlElement)(curr_n_header.ChildNodes[j]);

                    if (curr_header_el.NodeType == XmlNodeType.Element && curr_header_el.LocalName == "Id")
                    {
                        att_id = curr_header_el.InnerText.Trim();
                    }

                    if (curr_header_el.NodeType == XmlNodeType.Element && curr_header_el.LocalName == "filePath")
                    {
                        att_file_path = curr_header_el.InnerText.Trim();

                        if (att_file_path != "")
                        {
                            att_file_path = Path.GetFileName(att_file_path);
                        }
                    }

                    //если нашли - выходим
                    if (att_id != "" && att_file_path != "")
                    {
                        // Returns as soon as both values are set, even partway through a header's
                        // children.
                        return;
                    }

                }//конец перебора дочерних узлов
            }//конец перебора секций заголовков вложений
        } //конец get_attachment_id_f_path

        //парсим каждый файл XML который может содержать наш входной архив
        protected CbaOutFile try_parse_cba_file(String cba_full_path)
        {
            // Parses an incoming request XML from disk, identifies its version by an attribute
            // prefix, records it in the envelope cache and returns a CbaOutFile once the required
            // names are present. clientId and SendingDate are optional here, but exactly one
            // request element is required. Any exception gives null.
            XmlDocument xml_main_doc = null;
            String client_id = "";
            String att_id = "";
            String att_file_path = "";
            XmlNodeList xml_sender_id_nodes = null;
            String zip_arch_name = "";
            String detect_ns = "";
            String zapros_id_val = "";
            String st_val = "";

            try
            {
                xml_main_doc = new XmlDocument();
                xml_main_doc.XmlResolver = null;
                xml_main_doc.Load(cba_full_path);

                xml_sender_id_nodes = xml_main_doc.GetElementsByTagName("clientId", "*");

                if (xml_sender_id_nodes.Count > 0)
                {
                    client_id = xml_sender_id_nodes[0].InnerText.Trim();
                }
                xml_sender_id_nodes = xml_main_doc.GetElementsByTagName("SendingDate", "*");
                if (xml_sender_id_nodes.Count > 0)
                {
                    st_val = xml_sender_id_nodes[0].InnerText.Trim();
                }

                // 6952 mode looks for DOCFNS440PRequest. 402 and 403 share DOCVZKRORGRequest and
                // are told apart by the version suffix checked below.
                if (in_smev_mode == EFns440OptInArchSorting.FNS_IN_SORT_SMEV_6952)
                {
                    xml_sender_id_nodes = xml_main_doc.GetElementsByTagName("DOCFNS440PRequest", "*");
                }
                else
                {
                    xml_sender_id_nodes = xml_main_doc.GetElementsByTagName("DOCVZKRORGRequest", "*");
                }
                
                if (xml_sender_id_nodes.Count == 1)
                {
                    //версия интерфейса
                    foreach (XmlAttribute att in xml_sender_id_nodes[0].Attributes)
                    {
                        if (in_smev_mode == EFns440OptInArchSorting.FNS_IN_SORT_SMEV_403 ||
                            in_smev_mode == EFns440OptInArchSorting.FNS_IN_SORT_SMEV)
                        {
                            if (att.Value.Trim().StartsWith("urn://x-artefacts-fns-docvzkrorg/root/313-20/4"))
                            {
                                detect_ns = att.Value.Trim();
                            }
                        }

                        if (in_smev_mode == EFns440OptInArchSorting.FNS_IN_SORT_SMEV_6952)
                        {
                            if (att.Value.Trim().StartsWith("urn://x-artefacts-fns-docfns440p/root/314-08"))
                            {
                                detect_ns = att.Value.Trim();
                            }
                        }
                        
                        // Every attribute is examined: a matching prefix sets detect_ns (the last
                        // match wins), and a name ending in ИдЗапрос, with or without a namespace
                        // prefix, supplies the request id.
                        if (att.Name.Trim().EndsWith("ИдЗапрос"))
                        {
                            zapros_id_val = att.Value.Trim();
                        }
                    }

                }
                else
                {
                    return null;
                }
                

                //если тестовая квитанция - отвечать не нужно
                if (in_smev_mode == EFns440OptInArchSorting.FNS_IN_SORT_SMEV_403 &&
                    detect_ns.EndsWith("root/313-20/4.0.3"))
                {
                    //вложение не заполнено или входит в вложение
                    xml_sender_id_nodes = xml_main_doc.GetElementsByTagName("Вложение", "*");
                    // For 403 the archive name is the ИмяАрхива attribute of the first Вложение
                    // element; if that attribute is missing, the access throws and the catch
                    // returns null.
                    if (xml_sender_id_nodes.Count > 0)
                    {
                        zip_arch_name = xml_sender_id_nodes[0].Attributes["ИмяАрхива"].Value.Trim();
                    }

                    //если тестовая квитанция - только для завtирающих, не включаем в список готовых ответить
                    if (zapros_id_val == "00000000-0000-0000-0000-000000000001")
                    {
                        // Emulation requests are cached and listed but not returned. att_file_path
                        // is still empty here because get_attachment_id_f_path runs only
                        // afterwards.
                        emul_in_ens_403_cba_request.Add(new RCFileTuple(cba_full_path));
                        TrGlobal.cba_envelope_dictionary.try_add_new_envelope(new CbSmevCbaInArchRequest(
                        EnSmevEnvelopeType.ENV_SMEV_IN_ARCH_REQUEST_ENS_403, cba_full_path, client_id, zip_arch_name,
                        att_file_path, st_val, zapros_id_val));

                        return null;
                    }

                    get_attachment_id_f_path(xml_main_doc, out att_id, out att_file_path);

                    // Both the attachment file name and the archive name are required; otherwise
                    // nothing is cached and null is returned.
                    if (att_file_path != "" && zip_arch_name != "")
                    {
                        TrGlobal.cba_envelope_dictionary.try_add_new_envelope(new CbSmevCbaInArchRequest(
                        EnSmevEnvelopeType.ENV_SMEV_IN_ARCH_REQUEST_ENS_403, cba_full_path, client_id, zip_arch_name,
                        att_file_path, st_val, zapros_id_val));

                        return new CbaOutFile(cba_full_path, client_id,
                        att_file_path, zip_arch_name, st_val);
                    }
                }
                else if (in_smev_mode == EFns440OptInArchSorting.FNS_IN_SORT_SMEV &&
                    detect_ns.EndsWith("root/313-20/4.0.2"))
                {
                    //формат архива должен быть таким
                    xml_sender_id_nodes = xml_main_doc.GetElementsByTagName("ФорматФайла", "*");
                    // In 402 mode a ФорматФайла element, when present, must hold the shown value;
                    // when it is absent the check is skipped.
                    if (xml_sender_id_nodes.Count > 0)
                    {
                        if (xml_sender_id_nodes[0].InnerText.Trim() !=
                            "fns-docvzkrorg-ru-root")
                        {
                            return null;
                        }
                    }

                    //вложение не заполнено или входит в вложение
                    xml_sender_id_nodes = xml_main_doc.GetElementsByTagName("ИмяАрхива", "*");
                    // 402 reads ИмяАрхива as an element anywhere in the document, whereas 403 and
                    // 6952 read it as an attribute of Вложение.
                    if (xml_sender_id_nodes.Count > 0)
                    {
                        zip_arch_name = xml_sender_id_nodes[0].InnerText.Trim();
                    }

                    if (detect_ns.StartsWith("urn://x-artefacts-fns-docvzkrorg/root/313-20/4"))
                    {
                        get_attachment_id_f_path(xml_main_doc, out att_id, out att_file_path);
                    }

                    if (zapros_id_val == "00000000-0000-0000-0000-000000000001")
                    {
                        TrGlobal.cba_envelope_dictionary.try_add_new_envelope(new CbSmevCbaInArchRequest(
                        EnSmevEnvelopeType.ENV_SMEV_IN_ARCH_REQUEST_ENS_402, cba_full_path, client_id, zip_arch_name,
                        att_file_path, st_val, zapros_id_val));
                  
                        emul_in_ens_402_cba_request.Add(new RCFileTuple(cba_full_path));
                        return null;
                    }

                    // 402 requires the client id and attachment file name but not the archive
                    // name.
                    if (client_id != "" && att_file_path != "")
                    {
                        TrGlobal.cba_envelope_dictionary.try_add_new_envelope(new CbSmevCbaInArchRequest(
                        EnSmevEnvelopeType.ENV_SMEV_IN_ARCH_REQUEST_ENS_402, cba_full_path, client_id, zip_arch_name,
                        att_file_path, st_val, zapros_id_val));

                        return new CbaOutFile(cba_full_path, client_id,
                        att_file_path, zip_arch_name, st_val);
                    }
                }
                else if (in_smev_mode == EFns440OptInArchSorting.FNS_IN_SORT_SMEV_6952 && detect_ns != "")
                {
                    // The 6952 branch follows 403: archive name from Вложение, two emulation ids,
                    // and both names required before caching and returning.
                    if (detect_ns.StartsWith("urn://x-artefacts-fns-docfns440p/root/314-08"))
                    {
                        //вложение не заполнено или входит в вложение
                        xml_sender_id_nodes = xml_main_doc.GetElementsByTagName("Вложение", "*");
                        if (xml_sender_id_nodes.Count > 0)
                        {
                            zip_arch_name = xml_sender_id_nodes[0].Attributes["ИмяАрхива"].Value.Trim();
                        }

                        //возможно, эмулируемый формат
                        if (zapros_id_val == "00000000-0000-0000-0000-000000000001"
                            || zapros_id_val == "00000000-0000-0000-0000-000000000002")
                        {
                            TrGlobal.cba_envelope_dictionary.try_add_new_envelope(new CbSmevCbaInArchRequest(
                            EnSmevEnvelopeType.ENV_SMEV_IN_ARCH_REQUEST_6952, cba_full_path, client_id, zip_arch_name,
                            att_file_path, st_val, zapros_id_val));


                            emul_in_ens_6952_cba_request.Add(new RCFileTuple(cba_full_path));
                            return null;
                        }

                        get_attachment_id_f_path(xml_main_doc, out att_id, out att_file_path);

                        if (att_file_path != "" && zip_arch_name != "")
                        {
                            TrGlobal.cba_envelope_dictionary.try_add_new_envelope(new CbSmevCbaInArchRequest(
                            EnSmevEnvelopeType.ENV_SMEV_IN_ARCH_REQUEST_6952, cba_full_path, client_id, zip_arch_name,
                            att_file_path, st_val, zapros_id_val));

                            return new CbaOutFile(cba_full_path, client_id,
                            att_file_path, zip_arch_name, st_val);
                        }

                    }//конец работы с архивом 6952-П
                }
            }
            catch (Exception)
            { }
            return null;
        } //конец try_parse_cba_file

        /// <summary>
        /// Writes pending folder warnings to the database and log, throttled per event type. A
        /// warning is written when no earlier event exists, when the last one is at least 24 hours
        /// old, or when its stored text is empty. Example: last event 5 hours ago with text is
        /// skipped; 30 hours ago is written.
        /// </summary>
        public void check_on_notifyes(PsDb db_conn)
        {
            if (in_cba_dir_warn_scan_message != "")
            {
                // The event type comes from get_we_el_type_for_in_cba_dir, so families sharing a
                // folder also share one throttle.
                EnWeElType we_el_type = get_we_el_type_for_in_cba_dir();
                bool is_sys_critical = false;
                String db_event_text = "";
                DateTime dt_last_log_notify = RCWeNotify.get_last_event_time_and_text_by_int_key(
                    we_el_type, db_conn, out is_sys_critical, out db_event_text);

                // write_notify stays true when no earlier event exists, which is reported as
                // DateTime.MinValue.
                bool write_notify = true;
                if (dt_last_log_notify != DateTime.MinValue)
                {
                    TimeSpan ts_from_last_pub =
                        DateTime.Now - dt_last_log_notify;
                    if (ts_from_last_pub.TotalHours < 24)
                    {
                        write_notify = false;
                    }
                    // An empty stored text overrides the 24-hour throttle, so the event is written
                    // again at once.
                    if (db_event_text == "")
                    {
                        write_notify = true;
                    }
                }

                if (write_notify)
                {
                    // The database record is updated before the log entry is made; if the update
                    // throws, no log entry is written.
                    RCWeNotify.update_we_event_by_int_key_and_text(
                    we_el_type, false, in_cba_dir_warn_scan_message, db_conn);

                    new REvent(ELogLevel.UA_LOG_WARN, ELogType.UA_LOGT_SYSTEM,
                    "Контроль переполнения папок адаптера",
                    in_cba_dir_warn_scan_message).log();
                }
            }

            //архивная папка
            if (in_arch_dir_warn_scan_message != "")
            {
                // The archive-folder warning always uses one fixed event type, whatever the mode.
                bool is_sys_critical = false;
                String db_event_text = "";
                DateTime dt_last_log_notify = RCWeNotify.get_last_event_time_and_text_by_int_key(
                    EnWeElType.EN_WE_EL_TYPE_RCOLL_INTERNAL_CHECK_SMEV_SMEV_ARCH_IN_DIR_SIZE, db_conn, 
                    out is_sys_critical, out db_event_text);

                bool write_notify = true;
                if (dt_last_log_notify != DateTime.MinValue)
                {
                    TimeSpan ts_from_last_pub =
                        DateTime.Now - dt_last_log_notify;
                    if (ts_from_last_pub.TotalHours < 24)
                    {
                        write_notify = false;
                    }
                    if (db_event_text == "")
                    {
                        write_notify = true;
                    }
                }

                if (write_notify)
                {
                    RCWeNotify.update_we_event_by_int_key_and_text(
                    EnWeElType.EN_WE_EL_TYPE_RCOLL_INTERNAL_CHECK_SMEV_SMEV_ARCH_IN_DIR_SIZE, false, 
                    in_arch_dir_warn_scan_message, db_conn);

                    new REvent(ELogLevel.UA_LOG_WARN, ELogType.UA_LOGT_SYSTEM,
                    "Контроль переполнения папок адаптера",
                    in_arch_dir_warn_scan_message).log();
                }
            }
        } //конец check_on_notifyes

        /// <summary>
        /// Rebuilds every result list, then walks each configured XML directory of the current
        /// mode. Each *.xml is looked up in the envelope cache and parsed from disk only when
        /// absent. A request goes to xml_msg_list outside background mode; anything else is tried
        /// as an ack or rejection. Returns true when at least one directory exists; a
        /// SystemException clears the lists and returns false.
        /// </summary>
        protected bool scan_cba_xml_in_dir()
        {
            // The lists are replaced rather than cleared, so references already handed out by
            // get_kvit21_* keep the previous scan's content.
            xml_msg_list = new SortedList<string, CbaOutFile>();
            in_kvits_list = new SortedList<string, CbaKvit21>();
            in_kvits_list_403 = new SortedList<string, CbaKvit21>();
            in_kvits_list_6952 = new SortedList<string, CbaKvit21>();
            in_response_list = new SortedList<string, CbaRejectResponse>();

            List<String> xml_dirs = new List<String>();
            if (in_smev_mode == EFns440OptInArchSorting.FNS_IN_SORT_SMEV_403)
            {
                xml_dirs = fns_conf.get_smev_ens403_cba_in_xml_list();
            }
            else if (in_smev_mode == EFns440OptInArchSorting.FNS_IN_SORT_SMEV)
            {
                xml_dirs = fns_conf.get_fns_cba_in_xml_list();
            }
            else if (in_smev_mode == EFns440OptInArchSorting.FNS_IN_SORT_SMEV_6952)
            {
                xml_dirs = fns_conf.get_smev_6952_cba_in_xml_list();
            }
            String next_test_dir = "";


            // With no configured directories the lists stay empty, and false makes
            // prepare_root_in_dir stop.
            if (xml_dirs.Count == 0)
            {
                return false;
            }

            // Turns true at the first existing directory, even if that directory holds no XML.
            bool is_single_dir_found = false;
            try
            {
                for (int dir_num = 0; dir_num < xml_dirs.Count; dir_num++)
                {
                    next_test_dir = xml_dirs[dir_num];

                    next_test_dir = file_utils.complete_if_directory_name(next_test_dir);
                    if (!Directory.Exists(next_test_dir))
                    {
                        continue;
                    }

                    is_single_dir_found = true;
                    DateTime dt_start = DateTime.Now;
                    // At most 20000 file names are requested per directory, top level only.
                    String[] xml_fil_list = file_utils.get_files_in_folder_by_cr_date(next_test_dir,
                        "*.xml", SearchOption.TopDirectoryOnly, 20000);


                    for (int i = 0; i < xml_fil_list.Length; i++)
                    {
                        //выходной архив по полному одиночному XML
                        CbaOutFile cba_xml_out_file = null;

                        //пробуем сначала из кэша
                        bool does_envelope_unexist = false;
                        // search_elem sets does_envelope_unexist for files the cache has flagged,
                        // and those are skipped unparsed. Otherwise a non-null envelope means the
                        // cache path is used.
                        CbSmevCbaEnvelopeBase cba_env = TrGlobal.cba_envelope_dictionary.
                            search_elem(xml_fil_list[i], out does_envelope_unexist);

                        //в процессе были ошибки
                        if (does_envelope_unexist)
                        {
                            continue;
                        }

                        //кэш регистрирует файл
                        if (cba_env != null)
                        {
                            cba_xml_out_file = try_parse_cba_file_dict_envelope(cba_env);
                        }
                        else //файл не попал в кэш
                        {
                            cba_xml_out_file = try_parse_cba_file(xml_fil_list[i]);
                        }

                        //обработка только выходных файлов
                        if (cba_xml_out_file != null && !background_mode)
                        {
                            // Keyed by client_id, so two requests for the same client leave only
                            // the one processed last.
                            xml_msg_list[cba_xml_out_file.client_id] = cba_xml_out_file;
                        }
                        //не найден в кэше или получен выходной файл в фоновом режиме
                        else
                        {
                            // Reached for files that are not requests of this mode and, in
                            // background mode, for requests as well.
                            CbaKvit21 kvit_21 = null;
                            CbaRejectResponse reject_resp_curr = null;

                            //обеспечиваем конвейер распознавания и уже распознанных квитанций
                            if (cba_env != null)
                            {
                                // Each condition tests the mode before calling a parser, so only
                                // the parse for in_smev_mode runs. The cache variant runs when an
                                // envelope exists, the file variant otherwise.
                                if (in_smev_mode == EFns440OptInArchSorting.FNS_IN_SORT_SMEV_6952 &&
                                    try_parse_cba_kvit_file_dict_envelope(cba_env, out kvit_21,
                                out reject_resp_curr, false, true))
                                {
                                    if (kvit_21 != null)
                                    {
                                        //только самые актуальные
                                        bool common_update = true;
                                        // Newest wins: a stored ack for the same client is
                                        // replaced unless its send_date is strictly later, so
                                        // equal dates let the later file win. Example: stored
                                        // 10:00, new 09:00 keeps the stored one; new 10:00 or
                                        // 11:00 replaces it.
                                        if (in_kvits_list_6952.ContainsKey(kvit_21.reply_to_client_id) &&
                                            in_kvits_list_6952[kvit_21.reply_to_client_id].send_date > kvit_21.send_date)
                                        {
                                            common_update = false;
                                        }

                                        //заменяем в списках
                                        if (common_update)
                                        {
                                            in_kvits_list_6952[kvit_21.reply_to_client_id] = kvit_21;
                                        }
                                    }

                                    if (reject_resp_curr != null)
                                    {
                                        // Rejections are stored with no date check, so the last
                                        // one processed for a client wins.
                                        in_response_list[reject_resp_curr.reply_to_client_id] = reject_resp_curr;
                                    }
                                }//конец попытки парсинга маркера 6952-21

                                if (in_smev_mode == EFns440OptInArchSorting.FNS_IN_SORT_SMEV_403 &&
                                    try_parse_cba_kvit_file_dict_envelope(cba_env, out kvit_21,
                                out reject_resp_curr, true, false))
                                {
                                    if (kvit_21 != null)
                                    {
                                        //только самые актуальные
                                        bool common_update = true;
                                        if (in_kvits_list_403.ContainsKey(kvit_21.reply_to_client_id) &&
                                            in_kvits_list_403[kvit_21.reply_to_client_id].send_date > kvit_21.send_date)
                                        {
                                            common_update = false;
                                        }

                                        //заменяем в списках
                                        if (common_update)
                                        {
                                            in_kvits_list_403[kvit_21.reply_to_client_id] = kvit_21;
                                        }
                                    }

                                    if (reject_resp_curr != null)
                                    {
                                        in_response_list[reject_resp_curr.reply_to_client_id] = reject_resp_curr;
                                    }

                                }//конец попытки парсинга маркера 403
                                else if (in_smev_mode == EFns440OptInArchSorting.FNS_IN_SORT_SMEV &&
                                    try_parse_cba_kvit_file_dict_envelope(cba_env, out kvit_21,
                                out reject_resp_curr, false, false))
                                {
                                    if (kvit_21 != null)
                                    {
                                        //только самые актуальные
                                        bool common_update = true;
                                        if (in_kvits_list.ContainsKey(kvit_21.reply_to_client_id) &&
                                            in_kvits_list[kvit_21.reply_to_client_id].send_date > kvit_21.send_date)
                                        {
                                            common_update = false;
                                        }

                                        //заменяем в списках
                                        if (common_update)
                                        {
                                            in_kvits_list[kvit_21.reply_to_client_id] = kvit_21;
                                        }
                                    }

                                    if (reject_resp_curr != null)
                                    {
                                        in_response_list[reject_resp_curr.reply_to_client_id] = reject_resp_curr;
                                    }
                                }//конец попытки парсинга маркера 402
                            }//конец работы с кэшируемым файлом
                            //файл не закэширован
                            else
                            {
                                if (in_smev_mode == EFns440OptInArchSorting.FNS_IN_SORT_SMEV_6952 &&
                                    try_parse_cba_kvit_file(xml_fil_list[i], out kvit_21,
                                    out reject_resp_curr, false, true))
                                {
                                    if (kvit_21 != null)
                                    {
                                        //только самые актуальные
                                        bool common_update = true;
                                        if (in_kvits_list_6952.ContainsKey(kvit_21.reply_to_client_id) &&
                                            in_kvits_list_6952[kvit_21.reply_to_client_id].send_date > kvit_21.send_date)
                                        {
                                            common_update = false;
                                        }

                                        //заменяем в списках
                                        if (common_update)
                                        {
                                            in_kvits_list_6952[kvit_21.reply_to_client_id] = kvit_21;
                                        }
                                    }

                                    if (reject_resp_curr != null)
                                    {
                                        in_response_list[reject_resp_curr.reply_to_client_id] = reject_resp_curr;
                                    }
                                }//конец попытки парсинга маркера 6952-21

                                if (in_smev_mode == EFns440OptInArchSorting.FNS_IN_SORT_SMEV_403 &&
                                    try_parse_cba_kvit_file(xml_fil_list[i], out kvit_21,
                                    out reject_resp_curr, true, false))
                                {
                                    if (kvit_21 != null)
                                    {
                                        //только самые актуальные
                                        bool common_update = true;
                                        if (in_kvits_list_403.ContainsKey(kvit_21.reply_to_client_id) &&
                                            in_kvits_list_403[kvit_21.reply_to_client_id].send_date > kvit_21.send_date)
                                        {
                                            common_update = false;
                                        }

                                        //заменяем в списках
                                        if (common_update)
                                        {
                                            in_kvits_list_403[kvit_21.reply_to_client_id] = kvit_21;
                                        }
                                    }

                                    if (reject_resp_curr != null)
                                    {
                                        in_response_list[reject_resp_curr.reply_to_client_id] = reject_resp_curr;
                                    }

                                }//конец попытки парсинга маркера 403
                                else if (in_smev_mode == EFns440OptInArchSorting.FNS_IN_SORT_SMEV &&
                                    try_parse_cba_kvit_file(xml_fil_list[i], out kvit_21,
                                    out reject_resp_curr, false, false))
                                {
                                    if (kvit_21 != null)
                                    {
                                        //только самые актуальные
                                        bool common_update = true;
                                        if (in_kvits_list.ContainsKey(kvit_21.reply_to_client_id) &&
                                            in_kvits_list[kvit_21.reply_to_client_id].send_date > kvit_21.send_date)
                                        {
                                            common_update = false;
                                        }

                                        //заменяем в списках
                                        if (common_update)
                                        {
                                            in_kvits_list[kvit_21.reply_to_client_id] = kvit_21;
                                        }
                                    }

                                    if (reject_resp_curr != null)
                                    {
                                        in_response_list[reject_resp_curr.reply_to_client_id] = reject_resp_curr;
                                    }
                                }//конец попытки парсинга маркера 402
                            }//конец работы с некэшируемым файлом
                        } //конец обработки входной квитанции

                        // Timeout is checked every 20 files (i = 20, 40, ...). Once elapsed time
                        // exceeds TrGlobal.cba_scan_timeout_sec, the rest of this directory is
                        // skipped, and the next directory starts its own timer.
                        if (i % 20 == 0 && i > 0)
                        {
                            if ((DateTime.Now - dt_start).TotalSeconds > TrGlobal.cba_scan_timeout_sec)
                            {
                                break;
                            }
                        }
                    } //конец перебора файлов в папке XML

                    // Only the first directory's scan time feeds the per-mode statistics. If
                    // is_time_over comes back true, the warning text names that directory.
                    if (dir_num == 0)
                    {
                        TimeSpan scan_long = DateTime.Now - dt_start;
                        bool is_time_over = false;
                        if (in_smev_mode == EFns440OptInArchSorting.FNS_IN_SORT_SMEV)
                        {
                            TrGlobal.dir_check_stat_data.add_cba_in_dir_statistics(scan_long.TotalSeconds, 
                                out is_time_over);
                        }
                        if (in_smev_mode == EFns440OptInArchSorting.FNS_IN_SORT_SMEV_403)
                        {
                            TrGlobal.dir_check_stat_data.add_cba_in_dir_403_statistics(
                                scan_long.TotalSeconds, out is_time_over);
                        }
                        if (in_smev_mode == EFns440OptInArchSorting.FNS_IN_SORT_SMEV_6952)
                        {
                            TrGlobal.dir_check_stat_data.add_cba_in_dir_6952_statistics(
                                scan_long.TotalSeconds, out is_time_over);
                        }

                        if (is_time_over)
                        {
                            in_cba_dir_warn_scan_message = "Папка расположенная по адресу " + next_test_dir +
                                " требует очистки - удалите наиболее  старые по дате создания файлы";
                        }
                    }
                }//конец перебора каталогов

                // Reports whether any configured directory existed, not whether anything was
                // found.
                return is_single_dir_found;
            }
            catch (SystemException x)
            {
                // On a SystemException every list is replaced with an empty one, so callers never
                // see a half-filled scan.
                xml_msg_list = new SortedList<string, CbaOutFile>();
                in_kvits_list = new SortedList<string, CbaKvit21>();
                in_kvits_list_403 = new SortedList<string, CbaKvit21>();
                in_kvits_list_6952 = new SortedList<string, CbaKvit21>();
                in_response_list = new SortedList<string, CbaRejectResponse>();

                //произошли ошибки - очищаем списки
                new REventTraceDisk("Ошибка scan_cba_xml_in_dir - " + x.Message, true);
                return false;
            }
        } //конец scan_cba_xml_in_dir

        //подготавливаем входную папку - проверяем наличие файлов в папке сообщений, если они есть -
        //файл preprocessed расставяем
        //кроме того, в этой папке создаем папки для будущих сообщений в виде архивов для персональных данных
        protected void prepare_root_in_dir(String dir_in)
        {
            // Runs a full scan. Then, outside background mode and only for an existing dir_in, it
            // prunes emulation requests already staged and copies emulation acks under an
            // '_rc_processed_emul_<type>.' prefix. For each GUID-named subfolder matching a
            // scanned request, it copies the request XML as '_rc_processed.<folder>.xml' and the
            // single matching zip as '<zip name>.<folder>.zip'. The get_kvit21_* methods pass ""
            // only to refresh the lists.
            try
            {
                // A failed scan (no directory or an error) skips all staging, emulation files
                // included.
                if (!scan_cba_xml_in_dir())
                {
                    return;
                }

                //для фоновых процессов подготовку входного каталога для сообщений
                //делать не нужно - иначе будет интенсивный файловый ввод-вывод
                //работать будет и без нее
                if (background_mode)
                {
                    return;
                }

                if (String.IsNullOrEmpty(dir_in))
                {
                    return;
                }
                if (!Directory.Exists(dir_in))
                {
                    return;
                }

                // dt_start is shared by the emulation steps and the folder walk, so both count
                // toward the timeout and the archive-folder statistics.
                DateTime dt_start = DateTime.Now;

                //имитация входящих XML как в 308ЕНС, где
                //имитируем и входные запросы, и входные подтверждения
                //получение - пример запросов в 308 ЕНС
                //для этого метода
                //входные запросы

                //в кэше имитируемых входных запросов содержатся только не обработанные квитанции эмуляции

                for (int i = 0; i < emul_in_ens_403_cba_request.Count; i++)
                {
                    // Emulation requests whose staged name already exists in dir_in are removed
                    // from the list. The index is stepped back so the element shifted into
                    // position i is not skipped, and the remaining entries get dest set to their
                    // would-be staged path.
                    String dest_file = "_rc_processed_emul_403." +
                        Path.GetFileName(emul_in_ens_403_cba_request[i].source);
                    String dest_cba_file = Path.Combine(dir_in, dest_file);
                    
                    //бывший batch-файл
                    if (File.Exists(dest_cba_file))
                    {
                        emul_in_ens_403_cba_request.RemoveAt(i);
                        //т.к. элемент удаляется
                        i--;
                    }
                    else
                    {
                        emul_in_ens_403_cba_request[i].dest = dest_cba_file;
                    }
                } //конец перебора кэша имитируемых исходящих запросов

                for (int i = 0; i < emul_in_ens_402_cba_request.Count; i++)
                {
                    String dest_file = "_rc_processed_emul_402." +
                        Path.GetFileName(emul_in_ens_402_cba_request[i].source);
                    String dest_cba_file = Path.Combine(dir_in, dest_file);

                    if (File.Exists(dest_cba_file))
                    {
                        emul_in_ens_402_cba_request.RemoveAt(i);
                        i--;
                    }
                    else
                    {
                        emul_in_ens_402_cba_request[i].dest = dest_cba_file;
                    }
                } //конец перебора кэша имитируемых исходящих запросов

                //копируем файлы эмуляции
                for (int i = 0; i < emul_in_ens_403_cba_ack.Count; i++)
                {
                    String dest_file = "_rc_processed_emul_403." +
                        Path.GetFileName(emul_in_ens_403_cba_ack[i].source);
                    String dest_cba_file = Path.Combine(dir_in, dest_file);

                    // Emulation acks are copied only while the target is absent, so repeated calls
                    // do not rewrite them; a failed copy leaves the target absent and is tried
                    // again next call.
                    if (!File.Exists(dest_cba_file))
                    {
                        String errMsg = "";
                        //файл подтверждения
                        if (file_utils.safe_copy_file(emul_in_ens_403_cba_ack[i].source, dest_cba_file,
                            out errMsg))
                        {
                            new REventContext(work_context, ELogLevel.UA_LOG_INFO,
                            "Получен эталонный ответ DOCVZBANKResponse (ЕНС 4.0.3)...",
                            "Получен эталонный ответ DOCVZBANKResponse (ЕНС 4.0.3)\r\n" +
                            "Код обработки - " + emul_in_ens_403_cba_ack[i].dest + "\r\n" +
                            "Вид сведений: Передача транспортных контейнеров, содержащих документы, формируемые банками, " +
                            "подразделениями Банка России, оператором платформы цифрового рубля в ФНС России " +
                            "в рамках взыскания задолженности (4.0.3)").log();
                        }
                    }
                }

                for (int i = 0; i < emul_in_ens_402_cba_ack.Count; i++)
                {
                    String dest_file = "_rc_processed_emul_402." +
                        Path.GetFileName(emul_in_ens_402_cba_ack[i].source);
                    String dest_cba_file = Path.Combine(dir_in, dest_file);

                    if (!File.Exists(dest_cba_file))
                    {
                        String errMsg = "";
                        if (file_utils.safe_copy_file(emul_in_ens_402_cba_ack[i].source, dest_cba_file, out errMsg))
                        {
                            new REventContext(work_context, ELogLevel.UA_LOG_INFO,
                            "Получен эталонный ответ DOCVZBANKResponse (ЕНС 4.0.2)...",
                            "Получен эталонный ответ DOCVZBANKResponse (ЕНС 4.0.2)\r\n" +
                            "Код обработки - " + emul_in_ens_402_cba_ack[i].dest + "\r\n" +
                            "Вид сведений: Передача транспортных контейнеров, содержащих документы, формируемые банками, " +
                            "подразделениями Банка России, оператором платформы цифрового рубля в ФНС России " +
                            "в рамках взыскания задолженности (4.0.2)").log();
                        }
                    }
                }

                //эталонные квитанции 6952-П
                for (int i = 0; i < emul_in_ens_6952_cba_request.Count; i++)
                {
                    String dest_file = "_rc_processed_emul_6952." +
                        Path.GetFileName(emul_in_ens_6952_cba_request[i].source);
                    String dest_cba_file = Path.Combine(dir_in, dest_file);

                    //бывший batch-файл
                    if (File.Exists(dest_cba_file))
                    {
                        emul_in_ens_6952_cba_request.RemoveAt(i);
                        //т.к. элемент удаляется
                        i--;
                    }
                    else
                    {
                        emul_in_ens_6952_cba_request[i].dest = dest_cba_file;
                    }
                } //конец перебора кэша имитируемых исходящих запросов

                //копируем файлы
                for (int i = 0; i < emul_in_ens_6952_cba_ack.Count; i++)
                {
                    String dest_file = "_rc_processed_emul_6952." +
                        Path.GetFileName(emul_in_ens_6952_cba_ack[i].source);
                    String dest_cba_file = Path.Combine(dir_in, dest_file);

                    if (!File.Exists(dest_cba_file))
                    {
                        
                        String errMsg = "";
                        if (file_utils.safe_copy_file(emul_in_ens_6952_cba_ack[i].source, dest_cba_file, out errMsg))
                        {
                            new REventContext(work_context, ELogLevel.UA_LOG_INFO,
                            "Получен эталонный ответ DOCBNK440PResponse (6952-у)...",
                            "Получен эталонный ответ DOCBNK440PResponse (6952-у)\r\n" +
                            "Код обработки - " + emul_in_ens_6952_cba_ack[i].dest + "\r\n" +
                            "Вид сведений: 6952-у Передача архивных файлов в рамках контрольных мероприятий ФНС.").log();
                        }
                    }
                }


                // GUID-shaped subfolders are searched at every depth, capped at 20000 entries.
                String[] in_cba_dirs = file_utils.get_directoryes_in_folder_by_cr_date(dir_in, "????????-????-????-????-????????????",
                    SearchOption.AllDirectories, 20000);

                //поиск незарегистрированных вложений - важные файлы, лежат в отдельной папке каждого сообщения
                //ключ сортирован, по возрастанию номера даты создания папки, созданной файловой системой Windows
                for (int i = 0; i < in_cba_dirs.Length; i++)
                {
                    // The same every-20-items timeout as the XML scan applies, measured from the
                    // dt_start set before the emulation steps.
                    if (i % 20 == 0 && i > 0)
                    {
                        if ((DateTime.Now - dt_start).TotalSeconds >
                            TrGlobal.cba_scan_timeout_sec)
                        {
                            break;
                        }
                    }//конец выхода по таймауту

                    //берем папку
                    String full_att_dir = in_cba_dirs[i];

                    //берем короткое имя папки
                    String curr_att_sub_dir = file_utils.get_dir_name_right(full_att_dir);
                    // Skipped when get_dir_name_right yields an empty name.
                    if (curr_att_sub_dir == "")
                    {
                        continue;
                    }

                    //проверить, защищают ли эту папку
                    bool is_protected = TrGlobal.cba_envelope_dictionary.dir_path_exists(full_att_dir);
                    // Folders already present in the envelope dictionary are skipped; folders are
                    // added to it once their staged XML exists.
                    if (is_protected)
                    {
                        continue;
                    }

                    // Only folders whose short name equals the client_id of a request from this
                    // scan are processed.
                    if (!xml_msg_list.ContainsKey(curr_att_sub_dir))
                    {
                        continue;
                    }

                    //извлечение подпапки
                    try
                    {
                        // dir_in is concatenated without a separator, so it must already end with
                        // one for the staged file to land inside it.
                        String batch_path = dir_in + "_rc_processed." + curr_att_sub_dir + ".xml";

                        //защита от дублирования
                        if (File.Exists(batch_path))
                        {
                            // An existing staged XML marks the folder as done: it is registered in
                            // the dictionary and skipped, so a request is never staged twice.
                            TrGlobal.cba_envelope_dictionary.add_attachement_dir(full_att_dir);
                            continue;
                        }

                        // The preceding ContainsKey check ensures this lookup finds the request.
                        CbaOutFile curr_xml_msg = xml_msg_list[curr_att_sub_dir];
                        //32db 6952-П нужна распаковка в папку
                        if (curr_xml_msg.is_ref_type_attachment())
                        {
                            // A separate GUID-named attachment zip is unpacked into the folder
                            // first, so the archive search below can find the inner zip.
                            curr_xml_msg.extract_zip_att_to_dir(full_att_dir);
                        }

                        //добираем несколько файлов и ищем нужный
                        String[] attach_files = new String[0];
                        String zip_mask = "";
                        String zip_mask_6952 = "";

                        if (in_smev_mode == EFns440OptInArchSorting.FNS_IN_SORT_SMEV)
                        {
                            // 402 tries a 5-character tail first and falls back to an 8-character
                            // tail only if nothing matches; 403 and 6952 use a single mask with
                            // '*'.
                            zip_mask = "AFN_MIFNS00_???????_????????_?????.zip";
                            zip_mask_6952 = "AFN_MIFNS00_???????_????????_????????.zip";
                        }
                        else if (in_smev_mode == EFns440OptInArchSorting.FNS_IN_SORT_SMEV_403)
                        {
                            zip_mask = "UNS_????_????????_*.zip";
                        }
                        else if (in_smev_mode == EFns440OptInArchSorting.FNS_IN_SORT_SMEV_6952)
                        {
                            zip_mask = "FNS?_????_????????_*.zip";
                        }

                        attach_files = Directory.GetFiles(full_att_dir, zip_mask,
                            SearchOption.TopDirectoryOnly);

                        //альтернативная маска для ArchivePath
                        if (attach_files.Length == 0 && zip_mask_6952 != "")
                        {
                            attach_files = Directory.GetFiles(full_att_dir, zip_mask_6952,
                        SearchOption.TopDirectoryOnly);
                        }
                        
                        // Exactly one matching zip is required, and its name must equal the
                        // request's archive or attachment name ignoring case. Zero or several
                        // matches leave the folder unstaged.
                        if (attach_files.Length == 1)
                        {
                            String in_s_zip_arch = Path.GetFileName(attach_files[0]).ToLower();
                            //альтернативная маска для ArchiveName
                            if (curr_xml_msg.short_arch_name.ToLower() == in_s_zip_arch ||
                                curr_xml_msg.zip_arch_name_lc == in_s_zip_arch)
                            {

                                //копируем файл в 440-П
                                bool is_success_copy = file_utils.safe_copy_file(
                                    curr_xml_msg.full_cba_path, batch_path, 3);

                                // A failed copy of the request XML is logged as a warning, and the
                                // zip is then not staged.
                                if (!is_success_copy)
                                {
                                    new REvent(ELogLevel.UA_LOG_WARN, ELogType.UA_LOGT_SYSTEM,
                                    "Ошибка копирования в папку " + dir_in,
                                    "Ошибка копирования в папку " + dir_in +
                                    "\r\nИсходный файл - " + curr_xml_msg.full_cba_path +
                                    "\r\nКонечный файл - " + batch_path).log();
                                }

                                // The staged zip name puts the folder name before the extension.
                                // For example, 'x.zip' in folder
                                // '0a1b2c3d-1111-2222-3333-444455556666' becomes
                                // 'x.0a1b2c3d-1111-2222-3333-444455556666.zip', the shape the
                                // masks in enum_files_by_mask search for.
                                if (is_success_copy)
                                {
                                    //архив запроса дублируется в корень входной папки и якобы готовится
                                    String res_zip_arch =
                                        Path.GetFileNameWithoutExtension(attach_files[0]) +
                                        "." + curr_att_sub_dir +
                                        Path.GetExtension(attach_files[0]);

                                    //копирование архива
                                    string full_zip_path_copy = dir_in + res_zip_arch;

                                    // An already staged zip is left untouched; the overwriting
                                    // File.Copy runs only when the target is absent.
                                    if (!File.Exists(full_zip_path_copy))
                                    {
                                        File.Copy(attach_files[0], full_zip_path_copy, true);
                                    }
                                }
                            } //конец замены имени файла на имя из подпапки
                        } //конец если подпапка вида {GUID}
                    }
                    catch (SystemException x)
                    {
                        // An error in one folder is logged, and the loop goes on with the next
                        // folder.
                        new REvent(x).log();
                    }
                } //конец поиска вложения в подпапках входящих запросов

                //просчет времени работы последний раз
                bool is_time_over = false;
                // Total staging time since dt_start feeds the archive-folder statistics, which may
                // set in_arch_dir_warn_scan_message.
                TimeSpan dt_cba_scan = DateTime.Now - dt_start;
                //нужно уведомлять
                TrGlobal.dir_check_stat_data.add_arch_dir_statistics(dt_cba_scan.TotalSeconds,
                    out is_time_over);
                if (is_time_over)
                {
                    // This warning points the operator at old subfolders and asks that files in
                    // the root of dir_in be kept.
                    in_arch_dir_warn_scan_message = "Папка расположенная по адресу " + dir_in +
                                " требует очистки - удалите наиболее  старые по дате создания подпапки с архивными файлами. " +
                                "Файлы в корне данной папки удалять не следует.";
                }
            }
            catch (SystemException x)
            {
                new REvent(x).log();
            }
        } //конец prepare_root_in_dir

        public override bool is_delay_supported()
        {
            return false;
        } //конец is_delay_supported

        /// <summary>
        /// Returns the staged request zips from the input folder. It works only when the dispatcher
        /// allows a run for this rule or scan_always is set; then prepare_root_in_dir stages files
        /// and the folder top level is listed with a '&lt;name&gt;.&lt;GUID&gt;.zip' mask.
        /// Background instances without scan_always return an empty array right after staging. The
        /// result is false only when max_portion left eligible files out.
        /// </summary>
        public override bool enum_files_by_mask(out string[] f_mas, string mask,
            string[] exclude_files, bool inversion_flag)
        {
            f_mas = new String[] { };
            this.was_called = true;

            // Starts true and becomes false only when the portion limit leaves eligible files
            // unreturned.
            bool cache_is_full = true;

            //сканируем смэв
            bool do_request = RCSmevInReqDispatcher.try_run_smev_by_rule_id(smev_req_disp, fns_conf.ex_sett_smev_in_scan_period_sec,
                rule_id, "440-П " + FnsWorkFlow.EFns440OptInArchSortingToStr(this.in_smev_mode));
            // scan_always forces a run even when the dispatcher declines.
            if (scan_always)
            {
                do_request = true;
            }

            //только OneCall vs формат статистики
            if (do_request)
            {
                mask = file_utils.complete_if_directory_name(mask);

                String full_dir;
                String sub_name;
                file_utils.split_long_mask_for_short(mask, out full_dir, out sub_name);

                //дополнительная подготовка папки
                prepare_root_in_dir(full_dir);

                // Background instances only refresh the ack lists and hand no zips to the caller
                // unless scan_always is set.
                if (!scan_always && background_mode)
                {
                    return cache_is_full;
                }

                // 402 uses the 5-character tail and, when nothing matches, the 8-character one;
                // 403 and 6952 clear the alternative mask.
                String curr_in_mask = "AFN_MIFNS00_???????_????????_?????.????????-????-????-????-????????????.zip";
                //альтернативная маска для полного генератора в архивном папке
                String alt_curr_in_mask = "AFN_MIFNS00_???????_????????_????????.????????-????-????-????-????????????.zip";

                if (in_smev_mode == EFns440OptInArchSorting.FNS_IN_SORT_SMEV_403)
                {
                    curr_in_mask = "UNS_????_????????_*.????????-????-????-????-????????????.zip";
                    alt_curr_in_mask = "";
                }

                if (in_smev_mode == EFns440OptInArchSorting.FNS_IN_SORT_SMEV_6952)
                {
                    curr_in_mask = "FNS?_????_????????_????????.????????-????-????-????-????????????.zip";
                    alt_curr_in_mask = "";
                }

                String[] in_cba_zips = new String[] { };
                try
                {
                    if (Directory.Exists(full_dir))
                    {
                        in_cba_zips = Directory.GetFiles(full_dir, curr_in_mask, SearchOption.TopDirectoryOnly);
                    }

                    //альтернативный полны вариант
                    if (in_cba_zips.Length == 0 && alt_curr_in_mask != "")
                    {
                        if (Directory.Exists(full_dir))
                        {
                            in_cba_zips = Directory.GetFiles(full_dir, alt_curr_in_mask, SearchOption.TopDirectoryOnly);
                        }

                        // No match with either 402 mask returns true with an empty array; for 403
                        // and 6952 an empty listing ends the same way further down.
                        if (in_cba_zips.Length == 0)
                        {
                            return cache_is_full;
                        }
                    }
                }
                catch (SystemException x)
                {
                    // A listing failure is logged and treated as an empty folder.
                    in_cba_zips = new String[] { };
                    new REvent(x).log();
                }

                // appropriate_files_num counts every eligible zip, while cba_zips_in holds only
                // the ones returned.
                List<String> cba_zips_in = new List<string>();
                int appropriate_files_num = 0;
                for (int i = 0; i < in_cba_zips.Length; i++)
                {
                    //тест для упрощения медленного кода
                    bool bad_file = false;

                    // Exclusion is an exact, case-sensitive full-path comparison.
                    if (exclude_files != null)
                    {
                        for (int e = 0; e < exclude_files.Length; e++)
                        {
                            if (exclude_files[e] == in_cba_zips[i])
                            {
                                bad_file = true;
                            }
                        }
                    }

                    // A zip is eligible only if try_block_file succeeds and its size is non-zero.
                    // Because && stops at the first false, the size is not read for a file that
                    // could not be blocked.
                    if (!bad_file && file_utils.try_block_file(in_cba_zips[i], 6) &&
                        file_utils.get_file_size(in_cba_zips[i], true, true) != 0)
                    {
                        // Eligible zips beyond max_portion are counted but not returned: 130
                        // eligible zips give 100 paths and a false result.
                        if (cba_zips_in.Count < max_portion || scan_always)
                        {
                            cba_zips_in.Add(in_cba_zips[i]);
                        }

                        appropriate_files_num++;
                    }

                } //конец перебора файлов

                //проверка наличия необработанных файлов, если все файлы не обрабатываются - скан папки входящих сообщений
                if (appropriate_files_num != cba_zips_in.Count)
                {
                    cache_is_full = false;
                }
                f_mas = cba_zips_in.ToArray();
            }

            return cache_is_full;
        } //конец enum_files_by_mask

        /// <summary>
        /// Returns in_kvits_list (402 envelope type) and the shared rejection list by reference.
        /// Only background instances rescan first, when the dispatcher allows it or scan_always is
        /// set; other instances return what the last enum_files_by_mask scan left.
        /// </summary>
        public bool get_kvit21_list(out SortedList<string,
            CbaKvit21> kvit_21_list, out SortedList<String, CbaRejectResponse> rej_list)
        {
            //сканируем смэв в режиме фоновом
            if (background_mode)
            {
                bool do_request = RCSmevInReqDispatcher.try_run_smev_by_rule_id(smev_req_disp, fns_conf.ex_sett_smev_in_scan_period_sec,
                rule_id, "440-П подтверждения " + FnsWorkFlow.EFns440OptInArchSortingToStr(this.in_smev_mode));

                if (scan_always)
                {
                    do_request = true;
                }

                if (do_request)
                {
                    //дополнительная подготовка папки
                    //заполнить списки квитанций
                    prepare_root_in_dir("");
                }
            }

            // The caller gets the live list objects; a later scan assigns new instances, leaving
            // the caller's references on the old data.
            kvit_21_list = in_kvits_list;
            rej_list = in_response_list;

            // True when either list has entries, so a rejection alone is enough.
            return ( kvit_21_list.Count > 0 || rej_list.Count > 0 );
        } //конец get_kvit21_list

        /// <summary>
        /// Same as get_kvit21_list but returns in_kvits_list_6952, which is filled only when
        /// in_smev_mode is FNS_IN_SORT_SMEV_6952; on other instances its ack list is empty.
        /// </summary>
        public bool get_kvit21_6952_list(out SortedList<string,
            CbaKvit21> kvit_21_list, out SortedList<String, CbaRejectResponse> rej_list)
        {
            //сканируем смэв в режиме фоновом
            if (background_mode)
            {
                bool do_request = RCSmevInReqDispatcher.try_run_smev_by_rule_id(smev_req_disp, fns_conf.ex_sett_smev_in_scan_period_sec,
                rule_id, "440-П подтверждения " + FnsWorkFlow.EFns440OptInArchSortingToStr(this.in_smev_mode));

                if (scan_always)
                {
                    do_request = true;
                }

                if (do_request)
                {
                    //дополнительная подготовка папки
                    //заполнить списки квитанций
                    prepare_root_in_dir("");
                }
            }

            kvit_21_list = in_kvits_list_6952;
            rej_list = in_response_list;

            return (kvit_21_list.Count > 0 || rej_list.Count > 0);
        } //конец get_kvit21_6952_list

        /// <summary>
        /// Same pattern for in_kvits_list_403, which is filled only when in_smev_mode is
        /// FNS_IN_SORT_SMEV_403.
        /// </summary>
        public bool get_kvit21_403_list(out SortedList<string,
            CbaKvit21> kvit_21_list, out SortedList<String, CbaRejectResponse> rej_list)
        {
            //сканируем смэв в режиме фоновом
            if (background_mode)
            {
                bool do_request = RCSmevInReqDispatcher.try_run_smev_by_rule_id(smev_req_disp, fns_conf.ex_sett_smev_in_scan_period_sec,
                rule_id, "440-П подтверждения " + FnsWorkFlow.EFns440OptInArchSortingToStr(this.in_smev_mode));

                if (scan_always)
                {
                    do_request = true;
                }

                if (do_request)
                {
                    //дополнительная подготовка папки
                    //заполнить списки квитанций
                    prepare_root_in_dir("");
                }
            }

            kvit_21_list = in_kvits_list_403;
            rej_list = in_response_list;

            return (kvit_21_list.Count > 0 || rej_list.Count > 0);
        } //конец get_kvit21_403_list
    }     //конец Cb440InSmevFileEnumerator
}
