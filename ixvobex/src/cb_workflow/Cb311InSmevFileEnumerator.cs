/*
 * Collects incoming 311-P exchange packages for one direction, FNS or SFR, chosen by the sorting
 * mode. It scans the configured XML folders for request envelopes and for receipt or reject
 * replies, matches each request to a GUID-named attachment subfolder, and copies the request XML
 * and its archive into the root of the input directory. enum_files_by_mask is the polling entry
 * point: it calls prepare_root_in_dir, which first calls scan_cba_xml_in_dir to rebuild the
 * per-pass request, receipt and reject lists, then stages files, and finally returns a bounded
 * portion of staged archives. Parsed envelopes are cached in the shared
 * TrGlobal.cba_envelope_dictionary, so later passes classify a known file without rereading its
 * XML. get_kvit_response_list hands out the receipt and reject lists, and check_on_notifyes turns
 * overflow warnings set during scans into notifications limited to roughly one per day.
 */
using System;
using SevenZipExtractor;
using System.IO;
using System.Collections.Generic;
using System.Xml;
using Npgsql;
using System.Linq;


using ixvobex;
namespace cb_workflow
{
    /// <summary>
    /// The per-pass lists below belong to one instance and one direction. Calls are expected in the
    /// order enum_files_by_mask or get_kvit_response_list first, because those calls fill the lists
    /// that later reads depend on.
    /// </summary>
    public class Cb311InSmevFileEnumerator : RCFileEnumerator
    {
        /// <summary>
        /// Age limit in days for receipt replies. try_parse_cba_kvit_file treats a reply as
        /// obsolete when its SendingDate plus this many days is earlier than now, records its path
        /// and skips it. The field is public, static and writable, so a change affects every
        /// instance at once.
        /// </summary>
        public static int cba_kvit_20_days_active = 20;
        /// <summary>
        /// One ordinary incoming request. It holds the path of its XML, the client id that names
        /// its attachment subfolder, the lower-cased attachment name and the archive name from the
        /// request. prepare_root_in_dir looks the request up by client id to decide which archive
        /// in a subfolder belongs to it.
        /// </summary>
        public class Fns311CbaInFile
        {
            /// <summary>
            /// Path of the request XML. prepare_root_in_dir copies this file into the root as the
            /// _rc_processed marker.
            /// </summary>
            public string full_cba_path = "";
  
            /// <summary>
            /// Key in xml_msg_list, and the name a GUID-shaped attachment subfolder must have to be
            /// matched to this request.
            /// </summary>
            public string client_id = "";
            
            /// <summary>
            /// Attachment name, lower-cased by the four-argument constructor. It is compared with
            /// lower-cased names found on disk and names the zip that extract_zip_att_to_dir opens.
            /// </summary>
            public string zip_arch_name_lc = "";
            /// <summary>
            /// Archive name as given in the request. It keeps its original case, so every
            /// comparison lower-cases it explicitly. prepare_root_in_dir also uses it to build the
            /// staged archive name.
            /// </summary>
            public string short_arch_name = "";

            /// <summary>
            /// Copies the fields one by one. Unlike the other constructor, it does not lower-case
            /// zip_arch_name_lc; it keeps whatever the source instance holds.
            /// </summary>
            public Fns311CbaInFile(Fns311CbaInFile other)
            {
                full_cba_path = other.full_cba_path;
                client_id = other.client_id;
                zip_arch_name_lc = other.zip_arch_name_lc;
                short_arch_name = other.short_arch_name;                 
            }

            /// <summary>
            /// Lower-cases the attachment name so that later equality checks against lower-cased
            /// file names succeed. A null _zip_afn_lc would throw a NullReferenceException at
            /// ToLower.
            /// </summary>
            public Fns311CbaInFile(string _full_f_path, string _client_id, string _zip_afn_lc, string afn_name)
            {
                full_cba_path = _full_f_path;
                client_id = _client_id;
                zip_arch_name_lc = _zip_afn_lc.ToLower();
                short_arch_name = afn_name;
            }

            /// <summary>
            /// Unpacks the attachment zip named zip_arch_name_lc, found inside extract_dir, into
            /// that same directory next to it. It does nothing when the zip is absent. Every
            /// failure, including an archive with no entries, is logged with the archive path and
            /// swallowed, so the caller goes on with whatever files now exist in the folder.
            /// </summary>
            public  void extract_zip_att_to_dir(string extract_dir)
            {
                // Declared outside the try so the archive can still be disposed after an exception
                // thrown part way through extraction.
                CRMyArj arch = null;
                //попробуй распаковать сверток
                string full_arch_name = Path.Combine(extract_dir, zip_arch_name_lc);
                try
                {
                    if (!File.Exists(full_arch_name))
                    {
                        return;
                    }
                    
                    // The format is given explicitly as Zip rather than detected.
                    arch = new CRMyArj(full_arch_name, true, SevenZipFormat.Zip);
                    List<string> l_files;
                    // Entry names come back in archive order. The loop below passes the index i as
                    // the entry number to extract_file_by_num, so the two orders must agree.
                    arch.get_f_names(out l_files,true);
                                        
                    // An archive with no entries is treated as an error. The exception goes to the
                    // catch below and is only logged.
                    if (l_files.Count == 0)
                    {
                        throw new Exception("Архив не содержит внутри файлов!");
                    }
                    
                    // Each entry is written to extract_dir combined with its own relative name, so
                    // subpaths inside the archive become subpaths of the folder.
                    for (int i = 0; i < l_files.Count; i++)
                    {
                        string sz_full = Path.Combine(extract_dir, l_files[i]);
                        // An entry whose combined path resolves outside extract_dir is skipped and
                        // not written. Example: an entry named ..\x.xml under C:\in\g resolves to
                        // C:\in\x.xml. That path does not start with C:\in\g\, so the entry is
                        // ignored.
                        if (!is_path_inside_dir(extract_dir, sz_full))
                        {
                            continue;
                        }
                        // An earlier copy is deleted first so the extracted file always replaces
                        // it. File.Delete does not throw when the file itself is missing.
                        File.Delete(sz_full);
                        arch.extract_file_by_num(i,sz_full);
                    }
                    
                    // Disposing here and setting the reference to null keeps the dispose after the
                    // catch from running a second time on success.
                    arch.dispose();
                    arch = null;
                }
                
                catch (Exception e)
                {
                    // The exception is logged with the archive path and never rethrown.
                    new REvent(e, full_arch_name).log();
                }
                // Reached with a live archive only when an exception occurred after the archive
                // was opened.
                if (arch != null)
                {
                    arch.dispose();
                }
                
                return;
            }
            /// <summary>
            /// Normalises both paths and gives the base exactly one trailing separator. Without
            /// that separator, a sibling such as C:\in\g2 would pass as inside C:\in\g. The prefix
            /// comparison ignores case.
            /// </summary>
            private static bool is_path_inside_dir(string base_dir, string path)
            {
                string base_full = Path.GetFullPath(base_dir).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
                                   + Path.DirectorySeparatorChar;
                string path_full = Path.GetFullPath(path);
                return path_full.StartsWith(base_full, StringComparison.OrdinalIgnoreCase);
            }
            /// <summary>
            /// Decides whether the attachment is a separate zip that must be unpacked before the
            /// folder is searched for the archive. The result is true only when an attachment name
            /// exists, differs from the archive name, and is GUID-shaped with a .zip extension.
            /// Example: ed7f4877-6c47-4353-8697-ce34a2899619.zip has a 36-character base with
            /// dashes at 8, 13, 18 and 23, so it returns true.
            /// </summary>
            public bool is_ref_type_attachment()
            {
                // No attachment name means there is nothing to unpack.
                if (zip_arch_name_lc == "")
                {
                    return false;
                }
                // When the attachment is the archive itself, the archive is already in the folder
                // and nothing is unpacked.
                if (zip_arch_name_lc.ToLower() == short_arch_name.ToLower())
                {
                    return false;
                }
                string file_name = Path.GetFileNameWithoutExtension(zip_arch_name_lc).ToLower();
                string file_ext = Path.GetExtension(zip_arch_name_lc).ToLower();
                // Only the length and the dash positions are checked; the other characters are not
                // tested for hex digits.
                if (file_name.Length == 36 
                && file_ext.ToLower() == ".zip"
                && file_name[8] == '-'
                && file_name[13] == '-'
                && file_name[18] == '-'
                && file_name[23] == '-')
                {
                    return true;
                }
                return false;
            }
        }

        /// <summary>
        /// Requests found in the current scan, keyed by client id; a later file with the same
        /// client id replaces the earlier one. scan_cba_xml_in_dir recreates the list every pass,
        /// and in background mode it stays empty.
        /// </summary>
        protected SortedList<string, Fns311CbaInFile> xml_msg_list = new SortedList<string, Fns311CbaInFile>();

        /// <summary>
        /// A reject reply: its path, the client id it answers, the combined code and description
        /// text, and the raw sending-date string.
        /// </summary>
        public class CbaRejectResponse
        {
            public string full_response_path = "";
            public string reply_to_client_id = "";
            public string err_st_msg = "";
            public string send_date_st = "";
            public CbaRejectResponse(string _full_f_path,
                                    string _rep_cl_id,
                                    string _err_st_msg, 
                                    string _send_date_st)
            {
                full_response_path = _full_f_path;
                reply_to_client_id = _rep_cl_id;
                err_st_msg = _err_st_msg;
                send_date_st = _send_date_st;
            }
        }

        /// <summary>
        /// Reject replies of the current scan, keyed by client id. The last one read for a client
        /// wins, with no date comparison.
        /// </summary>
        protected SortedList<string, CbaRejectResponse> in_response_list = new SortedList<string, CbaRejectResponse>();
        /// <summary>
        /// A receipt reply for one request. The six-argument constructor taking a path is used when
        /// parsing; the one taking a transaction id builds a reply from a result code and leaves
        /// the path, name and date at their defaults.
        /// </summary>
        public class CbaKvit311Response
        {
            public long tran_file_id;
            public bool smev_send_fault;

            public string full_cba_path = "";
            public string reply_to_client_id = "";
            public string reply_to_zapros_id = "";
            public string related_afn_name = "";
            
            public string short_kvit_name="";      
            
            public string st_kod_obr = "";
            /// <summary>
            /// Stays DateTime.MinValue when the reply has no usable date. scan_cba_xml_in_dir
            /// compares these dates to keep the newest reply per client, so an undated reply loses
            /// to any dated one.
            /// </summary>
            public DateTime send_date = DateTime.MinValue;
            public string send_date_st = "";
            public string err_msg = "";

            public CbaKvit311Response(string _full_f_path,
                                     string _rep_cl_id,
                                     string _rep_zapr_id,
                                     string st_kod,
                                     string _err_txt,
                                      DateTime sd)
            {
                full_cba_path = _full_f_path;
                reply_to_client_id = _rep_cl_id;
                reply_to_zapros_id = _rep_zapr_id;
                // A null result code leaves st_kod_obr empty instead of throwing.
                if (st_kod != null)
                {
                    st_kod_obr = st_kod.Trim();
                }
                // Takes only the file-name part of the path; an empty path gives an empty name.
                short_kvit_name = Path.GetFileName(full_cba_path);
                send_date = sd;
                err_msg = _err_txt;
            }
            /// <summary>
            /// Here short_kvit_name, full_cba_path, send_date and send_date_st all keep their
            /// default values.
            /// </summary>
            public CbaKvit311Response(string _related_afn_name,
                                      long _tr_id,
                                      string client_id,
                                      string zapr_id,
                                      string current_res,
                                      bool _smev_send_fault)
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

        }
        /// <summary>
        /// One receipt list per direction, keyed by client id. A scan resets both lists but fills
        /// only the one for in_foiv_mode, so the other stays empty.
        /// </summary>
        protected SortedList<string, CbaKvit311Response> in_kvits_list_fns = new SortedList<string, CbaKvit311Response>();
        protected SortedList<string, CbaKvit311Response> in_kvits_list_sfr = new SortedList<string, CbaKvit311Response>();
        /// <summary>
        /// Overflow warning texts set by the two scans and read by check_on_notifyes. An empty
        /// string means there is no warning.
        /// </summary>
        protected string in_cba_dir_warn_scan_message="";
        protected string in_arch_dir_warn_scan_message = "";

        /// <summary>
        /// Emulation requests found by the parsers. source holds the request XML path, and
        /// prepare_root_in_dir sets dest to the _rc_processed_emul path or drops entries whose
        /// target file already exists. Unlike the request and reply lists, these lists are not
        /// reset at the start of a scan.
        /// </summary>
        public List<RCFileTuple> emul_in_fns_request = new List<RCFileTuple>();
        public List<RCFileTuple> emul_in_sfr_request = new List<RCFileTuple>();

        /// <summary>
        /// Selects FNS or SFR in every mode-specific branch. Parsing, folder lists, masks and
        /// envelope types all follow this value.
        /// </summary>
        protected EFns311OptInArchSorting in_foiv_mode = EFns311OptInArchSorting.FNS_IN_SORT_311_SMEV_FNS;
        /// <summary>
        /// Supplies the XML folder lists for both directions and the SMEV folder paths used when
        /// choosing the notification key.
        /// </summary>
        protected RCSmev311Config smev_fns_conf;
        protected RCFnsConfig fns_cfg;
        /// <summary>
        /// True for temporary or single-call rules. It bypasses the scan-period check and the
        /// portion limit in enum_files_by_mask.
        /// </summary>
        protected bool scan_always;
        /// <summary>
        /// In background mode, requests are not kept and nothing is staged; scans only refresh the
        /// receipt and reject lists.
        /// </summary>
        protected bool background_mode;

        /// <summary>
        /// Largest number of archives one enum_files_by_mask call returns, unless scan_always is
        /// set.
        /// </summary>
        public const int max_portion = 100;
        protected long rule_id;
        /// <summary>
        /// Passed to the dispatcher when it decides whether a scan is due. The constructor does not
        /// set it, so it starts as false.
        /// </summary>
        public bool smev_req_monitor;
        /// <summary>
        /// Stores configuration only; no scanning happens here. The bool OR evaluates both flags
        /// and gives the same result as the short-circuit form.
        /// </summary>
        public Cb311InSmevFileEnumerator(EFns311OptInArchSorting _in_foiv_mode,
                                 RCSmev311Config fns_smev_311_conf,
                                 RCFnsConfig _fns_cfg,
                                 bool is_rule_temporary,
                                 bool is_rule_single_call,
                                 bool is_back_grd_mode,
                                 long _rule_id)
        {
            in_foiv_mode = _in_foiv_mode;
            smev_fns_conf = fns_smev_311_conf;
            fns_cfg = _fns_cfg;
            scan_always = is_rule_temporary | is_rule_single_call;
            background_mode = is_back_grd_mode;
            rule_id = _rule_id;
        }
        //Проверка ответов на сообщения - подтверждения приема в формате CBA
        protected bool try_parse_cba_kvit_file_dict_envelope(
                                                      CbSmevCbaEnvelopeBase env_base_response,
                                          out CbaKvit311Response kvit_21,
                                          out CbaRejectResponse rej_resp)
        {
            // Classifies a file from an envelope already cached in the dictionary instead of its
            // XML. A cached reject is accepted in either mode. A receipt is accepted only when its
            // envelope type matches the mode, so FNS receipts are ignored in SFR mode and the
            // reverse. On true, exactly one of the two outputs is set.
            CbSmevCbaInAckResponse ack=env_base_response as CbSmevCbaInAckResponse;
            CbSmevCbaInReject rej_ack = env_base_response as CbSmevCbaInReject;

            // Both outputs start as null so every false return leaves them null.
            kvit_21 = null;
            rej_resp = null;
            // Rejects are tested first and carry no direction, so they are returned before the
            // mode check.
            if (rej_ack!=null)
            {
                rej_resp = new CbaRejectResponse(rej_ack.full_cba_f_name, rej_ack.reply_to_client_id,
                    rej_ack.response_msg, rej_ack.st_date_time_smev);
                return true;
            }
            if (ack == null)
            {
                return false;
            }
            // A receipt of the other direction returns false, and the caller then drops the file
            // for this pass.
            if (in_foiv_mode == EFns311OptInArchSorting.FNS_IN_SORT_311_SMEV_FNS
                && ack.get_env_type != EnSmevEnvelopeType.ENV_SMEV_IN_ARCH_RESPONSE_FNS_311)
            {
                return false;
            }
            if (in_foiv_mode == EFns311OptInArchSorting.FNS_IN_SORT_311_SMEV_FSR
                && ack.get_env_type != EnSmevEnvelopeType.ENV_SMEV_IN_ARCH_RESPONSE_SFR_311)
            {
                return false;
            }
            string reply_to_zapros_id = ack.elem_zapros_id;
            string reply_to_client_id   = ack.reply_to_client_id;
            string current_res = ack.elem_kod_obr;
            string err_msg   = ack.elem_err_msg;
            DateTime send_date = DateTime.MinValue;
            string send_date_st = ack.st_date_time_smev;
            // The date is parsed from the first ten characters only. A shorter string leaves
            // send_date at MinValue.
            if (send_date_st.Length >= 10)
            {
                send_date = xml_utils.read_date_time_type3(send_date_st.Substring(0, 10));
            }
            kvit_21 = new CbaKvit311Response(
                                             ack.full_cba_f_name,
                                             reply_to_client_id,
                                             reply_to_zapros_id,
                                             current_res,
                                             err_msg,
                                             send_date
                                             );
            new REventTraceDisk("try_parse_cba_kvit_file - успех - " + reply_to_zapros_id + "," + reply_to_client_id, true);
            // send_date_st is not a constructor parameter, so it is set after construction.
            kvit_21.send_date_st = send_date_st;
            return true;
        }

        /// <summary>
        /// Reads a reply XML from disk. The outcome is a receipt (kvit_21 set and envelope cached),
        /// a reject (rej_resp set and envelope cached), obsolete (path recorded, false), or false
        /// on any missing element or exception. replyToClientId and SendingDate must both be
        /// present before the root element is examined.
        /// </summary>
        protected bool try_parse_cba_kvit_file(string kvit_full_path,
                                           out CbaKvit311Response kvit_21,
                                           out CbaRejectResponse rej_resp )
        {
            // The two traces differ only in the direction label.
            if (in_foiv_mode == EFns311OptInArchSorting.FNS_IN_SORT_311_SMEV_FNS)
            {
                new REventTraceDisk("try_parse_cba_kvit_file(FNS) - вход.файл - " + Path.GetFileName(kvit_full_path), true);             
            }
            if (in_foiv_mode == EFns311OptInArchSorting.FNS_IN_SORT_311_SMEV_FSR)
            {
                new REventTraceDisk("try_parse_cba_kvit_file(SFR) - вход.файл - " + Path.GetFileName(kvit_full_path), true);
            } 
            // Outputs start as null so every false return and the catch leave them null.
            kvit_21 = null;      
            rej_resp = null;
            string reply_to_zapros_id = "";
            string reply_to_client_id = "";
            string current_res="";
            string send_date_st = "";
            try
            {
                XmlDocument doc = new XmlDocument();
                // With a null XmlResolver, loading does not fetch external resources such as a DTD
                // referenced by the file.
                doc.XmlResolver = null;
                doc.Load(kvit_full_path);
                DateTime send_date = DateTime.MinValue;
                XmlNodeList xnlist=null;
                // The wildcard namespace matches the element by local name in any namespace; only
                // the first match is used.
                xnlist = doc.GetElementsByTagName("replyToClientId", "*");
                if (xnlist.Count > 0)
                {
                    reply_to_client_id = xnlist[0].InnerText.Trim();
                }
                else
                {
                    new REventTraceDisk("try_parse_cba_kvit_file - не найден replyToClientId", true);
                    return false;
                }

                // A missing SendingDate rejects the file even when the rest is valid.
                xnlist = doc.GetElementsByTagName("SendingDate", "*");
                if (xnlist.Count > 0)
                {
                    string soap_send_date = xnlist[0].InnerText.Trim();
                    // Parsing and the age check run only when the text is longer than ten
                    // characters. A shorter value is still kept as send_date_st, but send_date
                    // stays MinValue and the reply never ages out here.
                    if (soap_send_date.Length > 10)
                    {
                        send_date = xml_utils.read_date_time_type3(soap_send_date.Substring(0, 10));
                        // Example with the limit of 20: a reply sent 21 days ago plus 20 days is
                        // still before now, so it is obsolete. One sent 19 days ago passes.
                        if (send_date.AddDays(cba_kvit_20_days_active) < DateTime.Now)
                        {
                            // сохранить в словарь
                            TrGlobal.cba_envelope_dictionary.add_new_absolete_cba_path(kvit_full_path);
                            // An obsolete reply only has its path recorded; no envelope is cached
                            // for it.
                            return false;
                        }
                    }
                    send_date_st = soap_send_date;
                }
                else
                {
                    new REventTraceDisk("try_parse_cba_kvit_file - не найден SendingDate", true);
                    return false;
                }

                // The root element name depends on the mode; in any other mode it stays empty.
                string root_elem_name = "";
                if (in_foiv_mode == EFns311OptInArchSorting.FNS_IN_SORT_311_SMEV_FNS)
                {
                    root_elem_name = "SVSCH86Response";
                }
                else if (in_foiv_mode == EFns311OptInArchSorting.FNS_IN_SORT_311_SMEV_FSR)
                {
                    root_elem_name = "Response";
                }

                // Expected namespace prefix for the root, chosen per mode like the element name.
                string root_def_name = "";
                if (in_foiv_mode == EFns311OptInArchSorting.FNS_IN_SORT_311_SMEV_FNS)
                {
                    root_def_name = "urn://x-artefacts-fns-svsch86/root/310-98/4";
                }                   
                if (in_foiv_mode == EFns311OptInArchSorting.FNS_IN_SORT_311_SMEV_FSR)
                {
                    root_def_name = "urn://iis.ecp.ru/account-information-receiving/1";
                }

                // Exactly one root element leads to the receipt branch. Zero or several fall
                // through to the rejects check.
                xnlist = doc.GetElementsByTagName(root_elem_name, "*");
                if (xnlist.Count == 1)
                {
                    new REventTraceDisk("try_parse_cba_kvit_file - найден корневой элемент", true);
                    XmlNode xn1 = xnlist[0];
                    bool root_found = false;
                    // XmlDocument exposes xmlns declarations as attributes, so any attribute whose
                    // value starts with the expected URN confirms the namespace. This is a prefix
                    // match, so a longer value that begins with the URN also matches.
                    foreach (XmlAttribute xa1 in xn1.Attributes)
                    {
                        if (xa1.Value.Trim().StartsWith(root_def_name))
                        {
                            root_found = true;
                            break;
                        }
                    }
                    // A root with the wrong namespace returns false without the rejects check.
                    if (root_found==false)
                    {
                        return false;
                    }
                    // ТекстОшиб is optional; when it is absent the error text stays empty.
                    string err_msg_from_attr = "";
                    if (xn1.Attributes["ТекстОшиб"] != null)
                    {
                        err_msg_from_attr = xn1.Attributes["ТекстОшиб"].Value.Trim();
                    }        
                    
                    // One of the two request id attributes is required. If both are present, the
                    // first one checked wins.
                    if (xn1.Attributes["ИдЗапрос"] != null)//СФР
                    {
                        reply_to_zapros_id = xn1.Attributes["ИдЗапрос"].Value.Trim();
                    }
                    else if (xn1.Attributes["ИдЗапроса"] != null)//ФНС
                    {
                        reply_to_zapros_id=xn1.Attributes["ИдЗапроса"].Value.Trim();           
                    }
                    else
                    {
                        new REventTraceDisk("try_parse_cba_kvit_file - не найден ИДЗапрос", true);
                        return false;
                    }
                    // КодОбр is required; a receipt without a result code is not classified.
                    if (xn1.Attributes["КодОбр"] != null)
                    {
                        current_res = xn1.Attributes["КодОбр"].Value.Trim();
                    }
                    else
                    {
                        new REventTraceDisk("try_parse_cba_kvit_file - не найден КодОбр", true);
                        return false;
                    }
                    //Если файл квитанции со всеми необходимыми реквизитами - можно создавать объект
                    kvit_21 = new CbaKvit311Response(kvit_full_path,
                                                     reply_to_client_id,
                                                     reply_to_zapros_id,
                                                     current_res,
                                                     err_msg_from_attr,
                                                     send_date);
                    // Caches the receipt with the envelope type of its mode. On the next scan the
                    // dictionary lookup finds it, and try_parse_cba_kvit_file_dict_envelope
                    // handles the file without reading it.
                    if (in_foiv_mode == EFns311OptInArchSorting.FNS_IN_SORT_311_SMEV_FNS)
                    {
                        TrGlobal.cba_envelope_dictionary.try_add_new_envelope(new CbSmevCbaInAckResponse(
                                                                      EnSmevEnvelopeType.ENV_SMEV_IN_ARCH_RESPONSE_FNS_311,
                                                                      kvit_full_path,
                                                                      reply_to_client_id,
                                                                      reply_to_zapros_id,
                                                                      current_res,
                                                                      err_msg_from_attr,
                                                                      "", send_date_st));
                    }
                    // The same caching for SFR with its own envelope type, so the mode check in
                    // the dictionary parser accepts it only in SFR mode.
                    if (in_foiv_mode == EFns311OptInArchSorting.FNS_IN_SORT_311_SMEV_FSR)
                    {
                        TrGlobal.cba_envelope_dictionary.try_add_new_envelope(new CbSmevCbaInAckResponse(
                                                                              EnSmevEnvelopeType.ENV_SMEV_IN_ARCH_RESPONSE_SFR_311,
                                                                              kvit_full_path,
                                                                              reply_to_client_id,
                                                                              reply_to_zapros_id,
                                                                              current_res,
                                                                              err_msg_from_attr,
                                                                              "", send_date_st));
                    }
                    new REventTraceDisk("try_parse_cba_kvit_file - успех - " + reply_to_zapros_id + "," + reply_to_client_id, true);
                    kvit_21.send_date_st = send_date_st;
                    return true;
                }
                else  
                {
                    // Reject branch: needs exactly one rejects element. Child elements whose names
                    // contain code or description are collected, and the last match of each wins.
                    xnlist = doc.GetElementsByTagName("rejects", "*");
                    if (xnlist.Count == 1)
                    {
                        XmlNode xn1 = xnlist[0];
                        string rejId="";
                        string rejCode = "";
                        // Every child is cast to XmlElement; an exception from the cast ends in
                        // the catch below as a plain false.
                        for (int i1 = 0; i1 < xn1.ChildNodes.Count; i1++)
                        {
                            XmlElement xn2 = (XmlElement)xn1.ChildNodes[i1];
                            if (xn2.Name.Contains("code"))
                            {
                                rejCode = xn2.InnerText.Trim();
                            }
                            if (xn2.Name.Contains("description"))
                            {
                                rejId = xn2.InnerText.Trim();
                            }
                        }                      
                        // The parts are joined with a separator only when both are present.
                        // Example: code E1 with description Bad gives E1 - Bad, and code E1 alone
                        // gives E1.
                        string rej_resp_code=rejCode;
                        if (rej_resp_code!="" && rejId!="")
                        {
                            rej_resp_code += " - ";
                        }
                        rej_resp_code += rejId;                        
                        // The reject envelope is cached without a direction-specific type, which
                        // matches the dictionary parser accepting rejects in both modes.
                        TrGlobal.cba_envelope_dictionary.try_add_new_envelope(new CbSmevCbaInReject(
                                                                              kvit_full_path,
                                                                              reply_to_client_id,rej_resp_code,send_date_st));
                        rej_resp = new CbaRejectResponse(
                                                         kvit_full_path,
                                                         reply_to_client_id,
                                                         rej_resp_code,
                                                         send_date_st);
                        return true;
                    }
                }
                // No usable root and no single rejects element: the file is neither kind of reply.
                return false;
            }
            catch (Exception e)
            {
                // Any parse error is traced and reported as false, so the file is just left
                // unclassified this pass.
                new REventTraceDisk("try_parse_cba_kvit_file - exception - " + e.Message, true);
            }            
            return false;
        }

        // Проверка запросов в формате XML
        protected Fns311CbaInFile try_parse_cba_file_dict_envelope(CbSmevCbaEnvelopeBase env_base)
        {
            // Builds a request from a cached envelope. It returns null for other envelope kinds,
            // for requests of the other direction, for emulation requests and for requests missing
            // a client id or attachment name. A null return lets the caller try the reply parsers
            // next.
            CbSmevCbaInArchRequest arch_req = env_base as CbSmevCbaInArchRequest;
            if (arch_req == null)
            {
                return null;
            }
            // A request cached for the other direction is ignored here.
            if (in_foiv_mode == EFns311OptInArchSorting.FNS_IN_SORT_311_SMEV_FNS
                && arch_req.get_env_type != EnSmevEnvelopeType.ENV_SMEV_IN_ARCH_REQUEST_FNS_311)
            {
                return null;
            }            
            if (in_foiv_mode == EFns311OptInArchSorting.FNS_IN_SORT_311_SMEV_FSR
                && arch_req.get_env_type != EnSmevEnvelopeType.ENV_SMEV_IN_ARCH_REQUEST_SFR_311)
            {
                return null;
            }            
            // Traced on entry; the trace includes only the envelope's file name.
            new REventTraceDisk("try_parse_cba_file(FNS/SFR) - вход.файл - "
             + Path.GetFileName(arch_req.full_cba_f_name), true);            
             
            // The three values are copied from the envelope; nothing is reread from disk.
            string cl_id = "";
            string att_name = "";
            string afn_name = ""; 

            cl_id = arch_req.client_id;
            att_name = arch_req.att_block_short_name;
            afn_name = arch_req.element_arch_short_name;
            //Пример конверта - NARWedcc9090-0a8d-45be-a705-27281247c410.ed7f4877-6c47-4353-8697-ce34a2899619.zip
            // ddddddddnnnnn.99999999-9999-9999-9999-999999999999.zip       
            try
            {
                // An emulation request has a client id, an archive name still holding the
                // placeholder pattern shown above, and no attachment. It is only queued and is not
                // returned as a request. Lower-casing makes the match case-insensitive because the
                // placeholder is lower case.
                if (cl_id != ""
                && afn_name.ToLower().Contains("ddddddddnnnnn")
                && att_name == "")
                {
                    // Each scan that meets this cached envelope appends it again to the queue of
                    // its direction.
                    if (in_foiv_mode == EFns311OptInArchSorting.FNS_IN_SORT_311_SMEV_FNS)
                    {
                        emul_in_fns_request.Add(new RCFileTuple(arch_req.full_cba_f_name));
                        new REventTraceDisk("найден эмуляционный запрос ФНС рез.обработки сведений - " + arch_req.full_cba_f_name, true);
                    }
                    if (in_foiv_mode == EFns311OptInArchSorting.FNS_IN_SORT_311_SMEV_FSR)
                    {
                        emul_in_sfr_request.Add(new RCFileTuple(arch_req.full_cba_f_name));
                        new REventTraceDisk("найден эмуляционный запрос СФР рез.обработки сведений - " + arch_req.full_cba_f_name, true);
                    }
                    return null;
                }
                else if (cl_id != "" && att_name != "")
                {
                    new REventTraceDisk("try_parse_cba_file - " + cl_id + "," + att_name, true);
                    // att_name is lower-cased before construction, and the constructor lowers it
                    // again.
                    Fns311CbaInFile cba_file = new Fns311CbaInFile(
                                                             arch_req.full_cba_f_name,
                                                             cl_id,
                                                             att_name.ToLower(),
                                                             afn_name);
                    return cba_file;
                }
            }
            catch (Exception e)
            {
                new REventTraceDisk("try_parse_cba_file - exception - " + e.Message, true);
            }
            return null;
        }

        // Проверка запросов в формате XML
        protected Fns311CbaInFile try_parse_cba_file(string cba_full_path)
        {
            // Reads a request XML from disk. It checks the root element, the namespace and the
            // optional file-kind text for the mode, and extracts the client id, archive name and
            // attachment name. It caches a request envelope for both emulation and ordinary
            // requests, but returns a Fns311CbaInFile only for ordinary ones.
            if (in_foiv_mode == EFns311OptInArchSorting.FNS_IN_SORT_311_SMEV_FNS)
            {
                new REventTraceDisk("try_parse_cba_file(FNS) - вход.файл - " + Path.GetFileName(cba_full_path), true);
            }
            if (in_foiv_mode == EFns311OptInArchSorting.FNS_IN_SORT_311_SMEV_FSR)
            {
                new REventTraceDisk("try_parse_cba_file(SFR) - вход.файл - " + Path.GetFileName(cba_full_path), true);
            }
            // The values stay empty until found; empty values make both final branches fail, and
            // the method returns null.
            string cl_id="";
            string cl_id2 = "";
            string att_name = "";
            string root_elem_name = "";
            if (in_foiv_mode == EFns311OptInArchSorting.FNS_IN_SORT_311_SMEV_FNS)
            {
                root_elem_name = "REZSCH86Request";
            }
            if (in_foiv_mode == EFns311OptInArchSorting.FNS_IN_SORT_311_SMEV_FSR)
            {
                root_elem_name = "Request";
            }
            string right_type_text = "";
            if (in_foiv_mode == EFns311OptInArchSorting.FNS_IN_SORT_311_SMEV_FNS)
            {
                right_type_text = "КВИТ ст 86 п 1.1";
            }
            else
            {
                right_type_text = "КВИТ п.1.1 ст.22.2 125-ФЗ";
            }
            // Expected namespace prefix for the request root in each mode.
            string _namespace = "";
             if (in_foiv_mode == EFns311OptInArchSorting.FNS_IN_SORT_311_SMEV_FNS)
            {
                _namespace = "urn://x-artefacts-fns-rezsch86/root/310-99/4";
            }
            if (in_foiv_mode == EFns311OptInArchSorting.FNS_IN_SORT_311_SMEV_FSR)
            {
                _namespace = "urn://iis.ecp.ru/account-information-processing/1.0.2";
            }
            //Пример конверта - NARWedcc9090-0a8d-45be-a705-27281247c410.ed7f4877-6c47-4353-8697-ce34a2899619.zip
            // ddddddddnnnnn.99999999-9999-9999-9999-999999999999.zip       

            try
            {
                bool found_name_space = false;

                XmlDocument doc = new XmlDocument();
                // External resources are not resolved while loading.
                doc.XmlResolver = null;
                doc.Load(cba_full_path);
                // clientId is optional at this point; an empty value later leads to a null result
                // instead of an exception.
                XmlNodeList xnlist= doc.GetElementsByTagName("clientId", "*");
                if (xnlist.Count > 0)
                {
                    cl_id = xnlist[0].InnerText.Trim();
                }
                xnlist = doc.GetElementsByTagName(root_elem_name, "*");
                // Exactly one root element is required; a missing or repeated root rejects the
                // file.
                if (xnlist.Count == 1)
                {
                    // Any attribute value starting with the expected URN, usually an xmlns
                    // declaration, confirms the namespace.
                    foreach (XmlAttribute xa1 in xnlist[0].Attributes)
                    {
                        if (xa1.Value.Trim().StartsWith(_namespace))
                        {
                           found_name_space = true;
                           break;
                        }
                    }
                    new REventTraceDisk("try_parse_cba_file - найден корневой эл-т", true);
                    if (!found_name_space)
                    {
                        new REventTraceDisk("try_parse_cba_file - не найден атрибут пр-ва имен", true);
                        return null;
                    }
                    
                }
                else
                {
                    // No single root element: the file is not a request, and the caller then tries
                    // the reply parsers.
                    new REventTraceDisk("try_parse_cba_file - НЕ найден корневой эл-т", true);
                    return null;
                }
                    
                // When present, ВидФайла must equal the mode's text exactly after trimming.
                // Example: an FNS request whose ВидФайла holds the SFR text is rejected in FNS
                // mode.
                xnlist = doc.GetElementsByTagName("ВидФайла", "*");
                // при отсутствии параметра Вид файла запрос не отклоняется
                if (xnlist.Count > 0 && xnlist[0].InnerText.Trim() != right_type_text)
                {
                    new REventTraceDisk("try_parse_cba_file - error", true);
                    return null;
                }
                // ИмяАрхива is optional; an empty archive name can still give an ordinary request
                // if an attachment name exists.
                string arch_fn_name = "";
                xnlist = doc.GetElementsByTagName("ИмяАрхива", "*");
                if (xnlist.Count > 0)
                {
                    arch_fn_name = xnlist[0].InnerText.Trim();
                }
                
                // This is always true here because the false case returned above. The attachment
                // name comes from the helper on Cb440InSmevFileEnumerator.
                if (found_name_space == true)
                {
                    Cb440InSmevFileEnumerator.get_attachment_id_f_path(doc, out cl_id2,out att_name);
                }

                // Same emulation test as in the dictionary parser, except that here the envelope
                // is also cached so later scans take the dictionary path.
                if (cl_id != "" && arch_fn_name.ToLower().Contains("ddddddddnnnnn")
                && att_name == "")
                {
                    if (in_foiv_mode == EFns311OptInArchSorting.FNS_IN_SORT_311_SMEV_FNS)
                    {
                        TrGlobal.cba_envelope_dictionary.try_add_new_envelope(
                                                                new CbSmevCbaInArchRequest(
                                                                       EnSmevEnvelopeType.ENV_SMEV_IN_ARCH_REQUEST_FNS_311,
                                                                       cba_full_path,
                                                                       cl_id,
                                                                       arch_fn_name,
                                                                       att_name,
                                                                       "",""));
                        emul_in_fns_request.Add(new RCFileTuple(cba_full_path));
                        new REventTraceDisk("найден эмуляционный запрос ФНС рез.обработки сведений - " + cba_full_path, true);
                    }
                    if (in_foiv_mode == EFns311OptInArchSorting.FNS_IN_SORT_311_SMEV_FSR)
                    {
                        TrGlobal.cba_envelope_dictionary.try_add_new_envelope(
                                                                new CbSmevCbaInArchRequest(
                                                                       EnSmevEnvelopeType.ENV_SMEV_IN_ARCH_REQUEST_SFR_311,
                                                                       cba_full_path,
                                                                       cl_id,
                                                                       arch_fn_name,
                                                                       att_name,
                                                                       "", ""));
                        emul_in_sfr_request.Add(new RCFileTuple(cba_full_path));
                        new REventTraceDisk("найден эмуляционный запрос СФР рез.обработки сведений - " + cba_full_path, true);
                    }
                    // Returning null keeps the emulation file out of the request list, so nothing
                    // is staged for it.
                    return null;
                }
                else if (cl_id != "" && att_name != "")
                {
                    new REventTraceDisk("try_parse_cba_file - " + cl_id + "," + att_name, true);
                    // The ordinary request is cached with the envelope type of its mode before it
                    // is returned.
                    if (in_foiv_mode == EFns311OptInArchSorting.FNS_IN_SORT_311_SMEV_FNS)
                    {
                        TrGlobal.cba_envelope_dictionary.try_add_new_envelope(
                                                                new CbSmevCbaInArchRequest(
                                                                       EnSmevEnvelopeType.ENV_SMEV_IN_ARCH_REQUEST_FNS_311,
                                                                       cba_full_path,
                                                                       cl_id,
                                                                       arch_fn_name,
                                                                       att_name,
                                                                       "", ""));
                    }
                    if (in_foiv_mode == EFns311OptInArchSorting.FNS_IN_SORT_311_SMEV_FSR)
                    {
                        TrGlobal.cba_envelope_dictionary.try_add_new_envelope(
                                                                new CbSmevCbaInArchRequest(
                                                                       EnSmevEnvelopeType.ENV_SMEV_IN_ARCH_REQUEST_SFR_311,                                                                       cba_full_path,
                                                                       cl_id,
                                                                       arch_fn_name,
                                                                       att_name,
                                                                       "", ""));
                    }
                    // att_name is passed as read; the constructor lower-cases it.
                    Fns311CbaInFile cba_file = new Fns311CbaInFile(
                                                             cba_full_path,
                                                             cl_id,
                                                             att_name,
                                                             arch_fn_name);
                    return cba_file;
  
                }
               

            }
      
           
            catch (Exception e)
            {
                new REventTraceDisk("try_parse_cba_file - exception - " + e.Message, true);
            }
            return null;
        }

        /// <summary>
        /// Chooses the notification key for the XML-folder overflow warning. When directions share
        /// a folder, a shared key is used so the same folder does not raise separate keys. Trace:
        /// if the FNS config folder equals the SMEV FNS folder and the SMEV SFR folder equals both,
        /// FNS and SFR both get the common SMEV key. If only the SMEV SFR and SMEV FNS folders
        /// match, SFR reuses the FNS 311 key.
        /// </summary>
        protected EnWeElType get_we_el_type_for_in_cba_dir()
        {
            EnWeElType ret_typ_to = EnWeElType.EN_WE_EL_TYPE_RCOLL_INTERNAL_CHECK_SMEV311FNS_CBA_IN_DIR_SIZE;
            EnWeElType ret_typ_to_2 = EnWeElType.EN_WE_EL_TYPE_RCOLL_INTERNAL_CHECK_SMEV311SFR_CBA_IN_DIR_SIZE;
            string fns_fns_dir = "";
            string fns_smev_dir = "";
            string sfr_smev_dir = "";
            // Without both configs all paths stay empty, and the per-direction default keys are
            // returned.
            if (smev_fns_conf != null && fns_cfg != null)
            {
                fns_fns_dir = fns_cfg.get_fns_cba_in_xml(0);
                fns_smev_dir = smev_fns_conf.get_fns_cba_in_xml(0);
                sfr_smev_dir = smev_fns_conf.get_sfr_cba_in_xml(0); 
            }
            // Only folder index 0 of each config is compared.
            if (fns_fns_dir != "")
            {
                if (fns_smev_dir == fns_fns_dir)
                {
                    ret_typ_to = EnWeElType.EN_WE_EL_TYPE_RCOLL_INTERNAL_CHECK_SMEV_CBA_IN_DIR_SIZE;
                    if (sfr_smev_dir != "" && sfr_smev_dir == fns_smev_dir)
                    {
                        ret_typ_to_2 = EnWeElType.EN_WE_EL_TYPE_RCOLL_INTERNAL_CHECK_SMEV_CBA_IN_DIR_SIZE;
                    }
                }
                else  if (sfr_smev_dir != "" && sfr_smev_dir == fns_smev_dir)
                {
                    ret_typ_to_2 = EnWeElType.EN_WE_EL_TYPE_RCOLL_INTERNAL_CHECK_SMEV311FNS_CBA_IN_DIR_SIZE;
                }
            }
            else if (fns_smev_dir != "" && sfr_smev_dir==fns_smev_dir)
            {
                ret_typ_to_2 = EnWeElType.EN_WE_EL_TYPE_RCOLL_INTERNAL_CHECK_SMEV311FNS_CBA_IN_DIR_SIZE;
            }
            // Only the value for the current mode is returned; the other computed key is
            // discarded.
            if (in_foiv_mode == EFns311OptInArchSorting.FNS_IN_SORT_311_SMEV_FNS)
            {
                return ret_typ_to;
            }
            if (in_foiv_mode == EFns311OptInArchSorting.FNS_IN_SORT_311_SMEV_FSR)
            {
                return ret_typ_to_2;
            }
            // Reached only when the mode is neither FNS nor SFR.
            return EnWeElType.EN_WE_EL_TYPE_RCOLL_INTERNAL_CHECK_SMEV_CBA_IN_DIR_SIZE;
        }

        /// <summary>
        /// Raises each pending overflow warning at most about once per 24 hours per key. The last
        /// stored event for the key is fetched, and a new one is written and logged only if there
        /// is none, it is 24 hours old or older, or its stored text is empty. Example: last event 5
        /// hours ago with text means no notification; 30 hours ago means a notification.
        /// </summary>
        public void check_on_notifyes(PsDb db_conn)
        {
            // Handles the XML-folder warning; its key depends on folder sharing.
            if (in_cba_dir_warn_scan_message != "")
            {
                bool archieved = false;
                bool need_to_notify = true;
                string lastMsg = "";
                EnWeElType typ_to_work = get_we_el_type_for_in_cba_dir();
                // MinValue means no earlier event exists for this key, so need_to_notify stays
                // true.
                DateTime dt = RCWeNotify.get_last_event_time_and_text_by_int_key(
                              typ_to_work,
                              db_conn,
                              out archieved,
                              out lastMsg);
                
                // Elapsed time is measured against local now.
                if (dt != DateTime.MinValue)
                {
                    TimeSpan ts = DateTime.Now - dt;
                    if (ts.TotalHours < 24)
                    {
                        need_to_notify = false;
                    }
                    // An empty stored text cancels the 24-hour suppression.
                    if (lastMsg == "")
                    {
                        need_to_notify = true;
                    }                   
                }                
                // Stores the new text under the key, then writes a warning to the system log.
                if (need_to_notify)
                {                    
                    RCWeNotify.update_we_event_by_int_key_and_text(
                               typ_to_work,
                               false, 
                               in_cba_dir_warn_scan_message,
                               db_conn);                
                    new REvent(ELogLevel.UA_LOG_WARN,
                               ELogType.UA_LOGT_SYSTEM,
                               "Контроль переполнения папок адаптера",
                               in_cba_dir_warn_scan_message).log();
                }
            }
            // Handles the archive-folder warning the same way.
            if (in_arch_dir_warn_scan_message != "")
            {
                bool archieved = false;
                bool need_to_notify = true;
                string lastMsg = "";
                // The archive-folder warning always uses one fixed key, whatever the mode.
                EnWeElType typ_to_work = EnWeElType.EN_WE_EL_TYPE_RCOLL_INTERNAL_CHECK_SMEV_SMEV_ARCH_IN_DIR_SIZE;
                DateTime dt = RCWeNotify.get_last_event_time_and_text_by_int_key(
                              typ_to_work,
                              db_conn,
                              out archieved,
                              out lastMsg);

                // Same 24-hour rule as above.
                if (dt != DateTime.MinValue)
                {
                    TimeSpan ts = DateTime.Now - dt;
                    if (ts.TotalHours < 24)
                    {
                        need_to_notify = false;
                    }
                    if (lastMsg == "")
                    {
                        need_to_notify = true;
                    }
                }
                if (need_to_notify)
                {
                    RCWeNotify.update_we_event_by_int_key_and_text(
                               typ_to_work,
                               false,
                               in_arch_dir_warn_scan_message,
                               db_conn);
                    new REvent(ELogLevel.UA_LOG_WARN,
                               ELogType.UA_LOGT_SYSTEM,
                               "Контроль переполнения папок адаптера",
                               in_arch_dir_warn_scan_message).log();
                }
            }
        }
        // основная часть сообщений - файлы в формате xml
        protected bool scan_cba_xml_in_dir()
        {
            // Rebuilds the request, receipt and reject lists for one pass from every configured
            // XML folder of the mode. Each file is classified once: as a request first, otherwise
            // as a receipt or reject, using a cached envelope when the dictionary has one. Returns
            // true if at least one configured folder existed, and prepare_root_in_dir stops when
            // it is false.
            xml_msg_list = new SortedList<string, Fns311CbaInFile>();
            in_kvits_list_fns = new SortedList<string, CbaKvit311Response>();
            in_kvits_list_sfr = new SortedList<string, CbaKvit311Response>();
            in_response_list = new SortedList<string, CbaRejectResponse>();
            // Refers to the same list as the mode's field, so writes through kvits_list fill that
            // field.
            SortedList<string, CbaKvit311Response> kvits_list = null;
            if (in_foiv_mode == EFns311OptInArchSorting.FNS_IN_SORT_311_SMEV_FNS)
            {
                new REventTraceDisk("scan_cba_xml_in_dir() FNS", true);
                kvits_list = in_kvits_list_fns;
            }
            if (in_foiv_mode == EFns311OptInArchSorting.FNS_IN_SORT_311_SMEV_FSR)
            {
                new REventTraceDisk("scan_cba_xml_in_dir() SFR", true);
                kvits_list = in_kvits_list_sfr;
            }
            // Holds the folder being scanned; after the loop the warning text uses it.
            string in_dir_path = "";
            List<string> folders_xml = new List<string>();
            if (in_foiv_mode == EFns311OptInArchSorting.FNS_IN_SORT_311_SMEV_FNS)
            {
                folders_xml = smev_fns_conf.get_fns_cba_in_xml_list();
            }
            if (in_foiv_mode == EFns311OptInArchSorting.FNS_IN_SORT_311_SMEV_FSR)
            {
                folders_xml = smev_fns_conf.get_sfr_cba_in_xml_list();
            }
            // No configured folders means there is nothing to scan; false stops
            // prepare_root_in_dir.
            if (folders_xml.Count==0)
            {
                return false;
            }            
            // Becomes true only when a configured folder exists, even if it holds no files.
            bool found_f_f = false;       

            try
            {

                // Index 0 is the main folder; the others are scanned the same way but skipped for
                // statistics.
                for (int idx = 0; idx < folders_xml.Count; idx++)
                {
                    in_dir_path = file_utils.complete_if_directory_name(folders_xml[idx]);

                    // A missing folder is traced and skipped without affecting the result.
                    if (!Directory.Exists(in_dir_path))
                    {
                        new REventTraceDisk("scan_cba_xml_in_dir() Не найден путь - " + in_dir_path, true);
                        continue;
                    }
                    found_f_f = true;
                    DateTime started_get_f_time = DateTime.Now;
                    // Lists top-level XML files through the helper and processes them in the order
                    // it returns.
                    string[] files = file_utils.get_files_in_folder_by_cr_date(in_dir_path, "*.xml", SearchOption.TopDirectoryOnly, 20000);
                    int idx_cur_file = 0;
                    for (; idx_cur_file < files.Length; idx_cur_file++)
                    {
                        bool error = false;
                        // A lookup error skips the file for this pass. A null envelope without
                        // error means the file is not cached yet, so it is parsed from disk, which
                        // also caches it.
                        CbSmevCbaEnvelopeBase env_base = TrGlobal.cba_envelope_dictionary.search_elem(files[idx_cur_file], out error);
                        if (error == false)
                        {
                            // запросы СФР и запросы ФНС все теперь в одном списке
                            Fns311CbaInFile req_cba = null;
                            // A cached envelope is classified without reading the file.
                            if (env_base != null)
                            {
                                req_cba = try_parse_cba_file_dict_envelope(env_base);
                            }
                            else
                            {
                                req_cba = try_parse_cba_file(files[idx_cur_file]);
                            }
                            // A request is not tested as a reply.
                            if (req_cba != null)
                            {
                                if (background_mode == false)
                                {
                                    // Background mode classifies requests but does not keep them,
                                    // since it never stages archives.
                                    xml_msg_list[req_cba.client_id] = req_cba;
                                }
                            }
                            else
                            {
                                // Reply outputs are reset for each file.
                                CbaKvit311Response ack211 = null;
                                CbaRejectResponse rejresp = null;
                                // A cached envelope that is not a request goes only to the
                                // dictionary reply parser; the file is not reread.
                                if (env_base != null)
                                {
                                    if (this.try_parse_cba_kvit_file_dict_envelope(
                                                           env_base,
                                                           out ack211,
                                                           out rejresp))
                                    {
                                        if (ack211 != null)
                                        {
                                            bool b_bsch = true;
                                            // Newest reply wins per client: a reply replaces the
                                            // stored one unless the stored date is strictly later.
                                            // Example: stored reply from day 5 and new reply from
                                            // day 3 keeps the stored one; equal dates let the new
                                            // one replace it.
                                            if (kvits_list.ContainsKey(ack211.reply_to_client_id)
                                            && kvits_list[ack211.reply_to_client_id].send_date > ack211.send_date)
                                            {
                                                b_bsch = false;
                                            }

                                            if (b_bsch)
                                            {
                                                kvits_list[ack211.reply_to_client_id] = ack211;
                                            }
                                        }
                                        if (rejresp != null)
                                        {
                                            in_response_list[rejresp.reply_to_client_id] = rejresp;
                                        }
                                    }
                                }
                                else if (this.try_parse_cba_kvit_file(
                                        files[idx_cur_file],
                                        out ack211,
                                out rejresp))
                                {
                                    if (ack211 != null)
                                    {
                                        // Same newest-wins rule for replies parsed from disk.
                                        bool b_bsch = true;
                                        if (kvits_list.ContainsKey(ack211.reply_to_client_id)
                                        && kvits_list[ack211.reply_to_client_id].send_date > ack211.send_date)
                                        {
                                            b_bsch = false;
                                        }

                                        if (b_bsch)
                                        {
                                            kvits_list[ack211.reply_to_client_id] = ack211;
                                        }
                                    }
                                    // Rejects simply overwrite any earlier reject for the client.
                                    if (rejresp != null)
                                    {
                                        in_response_list[rejresp.reply_to_client_id] = rejresp;
                                    }
                                }
                            }

                            // The time budget is checked every 20 files after the first, at
                            // indexes 20, 40 and so on. Example: if the budget runs out at file
                            // 25, scanning stops at index 40. The break leaves only this folder's
                            // loop; statistics and later folders still run.
                            if (idx_cur_file % 20 == 0
                            && idx_cur_file > 0)
                            {
                                // The timer restarts for each folder, so every folder gets its own
                                // budget.
                                if ((DateTime.Now - started_get_f_time).TotalSeconds > TrGlobal.cba_scan_timeout_sec)
                                {
                                    break;
                                }
                            }

                        }
                    }
                    if (idx == 0)
                    {
                        //только для основной папки -делаем контроль переполнения, так как дополнительные папки
                        //переезжают сюда после обработки - то нет смысла контроля по ним делать тоже...
                        TimeSpan delta_t_end_start = DateTime.Now - started_get_f_time;

                        // The main folder's scan time goes to the direction's statistics. A true
                        // error_log_w sets the warning text that check_on_notifyes reports.
                        bool error_log_w = false;  
                        if (in_foiv_mode == EFns311OptInArchSorting.FNS_IN_SORT_311_SMEV_FNS)
                        {
                            TrGlobal.dir_check_stat_data.add_fns311_cba_in_dir_statistics(delta_t_end_start.TotalSeconds, out error_log_w);
                        }
                        if (in_foiv_mode == EFns311OptInArchSorting.FNS_IN_SORT_311_SMEV_FSR)
                        {
                            TrGlobal.dir_check_stat_data.add_sfr311_cba_in_dir_statistics(delta_t_end_start.TotalSeconds, out error_log_w);
                        }
                        if (error_log_w == true)
                        {
                            in_cba_dir_warn_scan_message = "Папка расположенная по адресу " + in_dir_path + " требует очистки - удалите наиболее  старые по дате создания файлы";
                        }
                    }
                }
                // Reached after all folders, including ones cut short by the time budget.
                return found_f_f;
            }
            catch (SystemException e)
            {
                // On a system-level failure all lists are recreated empty, so partial results from
                // this pass are never used.
                xml_msg_list = new SortedList<string, Fns311CbaInFile>();
                in_kvits_list_fns = new SortedList<string, CbaKvit311Response>();
                in_kvits_list_sfr = new SortedList<string, CbaKvit311Response>();
                in_response_list = new SortedList<string, CbaRejectResponse>();
                new REventTraceDisk("Ошибка scan_cba_xml_in_dir - " + e.Message, true);
                return false;
            }
          }
        // основная часть вложений из сообщений - данные в формате .zip
        protected void prepare_root_in_dir(string dir_in)
        {
            // Stages one pass. It scans the XML first. Then, for each GUID-named subfolder of
            // dir_in whose name is a request's client id, it unpacks a referenced zip if needed
            // and checks that the folder holds exactly one matching NARW or SFRW archive. It
            // copies the request XML and that archive into dir_in; the copied archive is named
            // with its base name, a dot, the client id and its extension, the shape that
            // enum_files_by_mask lists.
            try
            {
                // A failed or empty scan leaves nothing to stage.
                if (!scan_cba_xml_in_dir())
                {
                    return;
                }
                // Background mode only needs the lists the scan built.
                if (background_mode == true)
                {
                    return;
                }
                // get_kvit_response_list passes an empty dir_in, so the method stops here after
                // the scan.
                if (string.IsNullOrEmpty(dir_in))
                {
                    return;
                }
                if (!Directory.Exists(dir_in))
                {
                    return;
                }
                // The staging time budget is measured from this point.
                DateTime tm_snap = DateTime.Now;
                // Subfolders are searched at all depths by GUID-shaped name.
                string[] folders = file_utils.get_directoryes_in_folder_by_cr_date(dir_in, "????????-????-????-????-????????????"
                                                                , SearchOption.AllDirectories, 20000);
                // перед обработкой - перегрузим лист эмуляционных запросов в папке
                for (int i3 = 0; i3 < emul_in_fns_request.Count; i3++)
                {
                    // For each queued emulation request the target is the _rc_processed_emul.
                    // prefix plus its file name in dir_in. If that file already exists, the
                    // request was handled before and is removed, and the index steps back so the
                    // next entry is not skipped.
                    string fn_placed_emul_out_to_dir = "_rc_processed_emul." + Path.GetFileName(emul_in_fns_request[i3].source);
                    string placed_emul_out_to_dir = Path.Combine(dir_in, fn_placed_emul_out_to_dir);
                    if (File.Exists(placed_emul_out_to_dir))
                    {
                        emul_in_fns_request.RemoveAt(i3);
                        i3--;
                    }
                    else
                    {
                        emul_in_fns_request[i3].dest = placed_emul_out_to_dir;
                    }
                }

                // Same pass over the SFR emulation queue.
                for (int i33 = 0; i33 < emul_in_sfr_request.Count; i33++)
                {
                    string fn_placed_emul_out_to_dir = "_rc_processed_emul." + Path.GetFileName(emul_in_sfr_request[i33].source);
                    string placed_emul_out_to_dir = Path.Combine(dir_in, fn_placed_emul_out_to_dir);
                    if (File.Exists(placed_emul_out_to_dir))
                    {
                        emul_in_sfr_request.RemoveAt(i33);
                        i33--;
                    }
                    else
                    {
                        emul_in_sfr_request[i33].dest = placed_emul_out_to_dir;
                    }
                }
                for (int idx_folder = 0; idx_folder < folders.Length; idx_folder++)
                {                    
                    // контроль времени обработки
                    if (idx_folder % 20 == 0
                    && idx_folder > 0)
                    {
                        // Same check every 20 folders as in the XML scan; the break ends staging
                        // for this pass.
                        if ((DateTime.Now - tm_snap).TotalSeconds > TrGlobal.cba_scan_timeout_sec)
                        {
                            break;
                        }
                    }
                    string full_folder_name = folders[idx_folder];
                    // A folder whose name from get_dir_name_right is empty is skipped.
                    string dir_children = file_utils.get_dir_name_right( full_folder_name );
                    if (dir_children == "")
                    {
                        continue;
                    }
                    // Only folders belonging to a request found in this scan are staged.
                    if (!xml_msg_list.ContainsKey(dir_children))
                    {
                        continue;
                    }
                    // Folders already registered in the envelope dictionary were finished in an
                    // earlier pass.
                    if (TrGlobal.cba_envelope_dictionary.dir_path_exists(full_folder_name))
                    {
                        continue;
                    }
                    try
                    {
                        // The marker path is built by concatenating onto dir_in with no separator
                        // added. The marker is the copied request XML; its presence alone means
                        // the folder was staged, so the folder is registered in the dictionary and
                        // skipped.
                        string placed_zip_path = dir_in + "_rc_processed." + dir_children +".xml";
                        if (File.Exists(placed_zip_path))
                        {
                            TrGlobal.cba_envelope_dictionary.add_attachement_dir(full_folder_name);
                            continue;
                        }
                        // The key was checked above, so this lookup finds the request.
                        Fns311CbaInFile cba_file = xml_msg_list[dir_children];
                        // A referenced zip is unpacked into the same folder first, so the archive
                        // it contains can be found by the mask below.
                        if ( cba_file.is_ref_type_attachment() )
                        {
                            cba_file.extract_zip_att_to_dir(full_folder_name);
                        }
                        
                        // The mask is chosen by mode; in any other mode it stays empty.
                        string mask_to_search="";
                        if (in_foiv_mode == EFns311OptInArchSorting.FNS_IN_SORT_311_SMEV_FNS)
                        {
                            mask_to_search = "NARW?????????????????.zip";
                        }
                        else if (in_foiv_mode == EFns311OptInArchSorting.FNS_IN_SORT_311_SMEV_FSR)
                        {
                            mask_to_search = "SFRW?????????????????.zip";
                        }
                        // The folder is searched at all depths. Zero or several matches leave the
                        // folder unstaged, and it is tried again next pass.
                        string[] files_zip =System.IO.Directory.GetFiles(
                                                                             full_folder_name,
                                                                             mask_to_search,
                                                                             SearchOption.AllDirectories);
                        if (files_zip.Length == 1)
                        {
                            // The found name is lower-cased for the case-insensitive comparisons
                            // below.
                            string fn_ext = Path.GetFileName(files_zip[0]).ToLower();
                            // The archive is accepted when its name equals either the request's
                            // archive name or the attachment name, ignoring case.
                            if (cba_file.short_arch_name.ToLower() == fn_ext             //вход. запрос
                             || cba_file.zip_arch_name_lc == fn_ext)                    // квитанция о прием
                            {
                                // The request XML is copied first as the marker. If the copy
                                // fails, a warning is logged and the archive is not copied.
                                bool _ok = file_utils.safe_copy_file(cba_file.full_cba_path, placed_zip_path, 3);

                                if (!_ok)
                                {
                                    new REvent(ELogLevel.UA_LOG_WARN,
                                        ELogType.UA_LOGT_SYSTEM,
                                        "Ошибка копирования в папку " + dir_in,
                                        "Ошибка копирования в папку " +dir_in +
                                        "\r\nИсходный файл - " + cba_file.full_cba_path + 
                                        "\r\nКонечный файл - "+placed_zip_path
                                        
                                    ).log();
                                }


                                if (_ok == true)
                                {
                                    // Example: archive NARWx.zip and client id g give NARWx.g.zip
                                    // in dir_in.
                                    string placed_zip_fn = Path.GetFileNameWithoutExtension(cba_file.short_arch_name) + "." + dir_children +
                                                                Path.GetExtension(cba_file.short_arch_name);
                                    string placed_zip_path1 =  dir_in  +  placed_zip_fn;
                                    // An existing staged archive is left as it is; the overwriting
                                    // copy runs only when the file is absent.
                                    if (!File.Exists(placed_zip_path1))
                                    {
                                        File.Copy(( files_zip[0]), placed_zip_path1, true);
                                    }
                                }
                            }

                        }
                    }
                    catch (SystemException e)
                    {
                        // A failure in one folder is logged and the loop moves on to the next
                        // folder.
                        new REvent(e).log(); 
                        continue;
                    }
                }
                
                bool alarmpr = false;
                TimeSpan delta_t_end_start = DateTime.Now - tm_snap;
                // Total staging time goes to the FNS 311 archive statistics in both modes. An
                // alarm sets the archive-folder warning text.
                TrGlobal.dir_check_stat_data.add_fns311_arch_dir_statistics(delta_t_end_start.TotalSeconds, out alarmpr);
                if (alarmpr==true)
                {
                    in_arch_dir_warn_scan_message = "Папка расположенная по адресу " + dir_in + " требует очистки - удалите наиболее  старые по дате создания подпапки с архивными файлами. Файлы в корне данной папки удалять не следует.";
                }
            }
            catch (SystemException e)
            {
                // A failure outside the per-folder loop ends the pass after logging.
                new REvent(e).log();
                return;
            } 
        }

        /// <summary>
        /// Always returns false.
        /// </summary>
        public override bool is_delay_supported()
        {
            return false;
        }
        /// <summary>
        /// Polling entry point. It decides whether a pass is due, stages files through
        /// prepare_root_in_dir, then lists staged archives in dir_in that are not in exclude_files,
        /// can be locked and are not empty. The return value is true when every eligible file fits
        /// in f_mas; false tells the caller that more files remain.
        /// </summary>
        public override bool enum_files_by_mask(out string[] f_mas, string mask, string[] exclude_files, bool inversion_flag)
        {
            f_mas = new string[0];
            // The flag on the base class is set on every call, whether or not a pass runs.
            was_called = true;

            // Stays true unless eligible files exceed the portion.
            bool allows = true;
            string pr_txt = "";
            if (in_foiv_mode == EFns311OptInArchSorting.FNS_IN_SORT_311_SMEV_FNS)
            {
                pr_txt = "ФНС";
            }
            else if (in_foiv_mode == EFns311OptInArchSorting.FNS_IN_SORT_311_SMEV_FSR)
            {
                pr_txt = "СФР";
            }
            
            // The dispatcher decides from the scan period and rule id whether this rule may run
            // now, and scan_always overrides it. When no pass is due, f_mas stays empty and true
            // is returned.
            bool time_to = RCSmevInReqDispatcher.try_run_smev_by_rule_id(smev_req_monitor, 
                fns_cfg.ex_sett_smev_in_scan_period_sec, rule_id, "311-П " + pr_txt);
            if (scan_always == true)
            {
                time_to = true;
            }                                
            if (time_to)
            {
                string dir_in;
                string mask_search = "";
                // mask is split into its directory and file parts; the file part is replaced below
                // by the mode's mask for staged archives.
                mask = file_utils.complete_if_directory_name(mask);
                file_utils.split_long_mask_for_short(mask, out dir_in, out mask_search);
                // подготавливаем директорию для одного цикла обработки:
                // вычленение сообщений и определение файлов вложений
                prepare_root_in_dir(dir_in);
                // Background mode without scan_always returns after the scan with an empty list.
                if (scan_always == false && background_mode == true)
                {
                    return allows;
                }               
                
                //получаем список активных файлов компонентов ФНС
                if (in_foiv_mode == EFns311OptInArchSorting.FNS_IN_SORT_311_SMEV_FNS)
                {
                    // Matches the names prepare_root_in_dir gives staged archives: the prefix, a
                    // fixed-length part, a dot, a GUID-shaped client id and .zip.
                    mask_search = "NARW?????????????????.????????-????-????-????-????????????.zip";
                }
                if (in_foiv_mode == EFns311OptInArchSorting.FNS_IN_SORT_311_SMEV_FSR)
                {
                    mask_search = "SFRW?????????????????.????????-????-????-????-????????????.zip";
                }
                string[] sfiles = new string[0];
                try
                {
                    if (System.IO.Directory.Exists(dir_in))
                    {
                        // Only the top level of dir_in is listed, so the GUID subfolders are not
                        // searched here.
                        sfiles = System.IO.Directory.GetFiles(dir_in, mask_search, SearchOption.TopDirectoryOnly);
                    }
                    // No staged archives means nothing to return, and the result is true.
                    if (sfiles.Length == 0)
                    {
                        return allows;
                    }
                }
                catch (SystemException ex)
                {
                    // A listing failure is logged; the call then returns an empty list with true.
                    sfiles = new string[0];
                    new REvent(ex).log();
                }
                List<string> lf = new List<string>();
                // Counts every eligible file, including those beyond the portion.
                int files_cnt = 0;
                //отбираем файлы, которые не в обработке, не заблокированы на запись и не пусты
                for (int i = 0; i < sfiles.Length; i++)
                {
                    // Files already being processed are excluded, matched by exact path string.
                    bool exclude_allready_in_proc_list = false;
                    if (exclude_files != null)
                    {
                        for (int k = 0; k < exclude_files.Length; k++)
                        {
                            if (exclude_files[k] == sfiles[i])
                            {
                                exclude_allready_in_proc_list = true;
                            }
                        }
                    }
                    // Conditions are evaluated in order, so locking is tried only for files that
                    // are not excluded, and the size is read only after a successful lock.
                    if (exclude_allready_in_proc_list == false
                    && file_utils.try_block_file(sfiles[i], 6) == true
                    && file_utils.get_file_size(sfiles[i],true,true)!=0)
                    {
                        // Example: 150 eligible files without scan_always gives 100 listed files
                        // and a count of 150, so the call returns false.
                        if (lf.Count < max_portion || this.scan_always == true)
                        {
                            lf.Add(sfiles[i]);
                        }
                        files_cnt++;
                    }
                }
                // A count larger than the list means the portion cut off some files.
                if (files_cnt != lf.Count)
                {
                    allows = false;
                }
                f_mas = lf.ToArray();
            }
            return allows;
        }
        /// <summary>
        /// Returns the mode's receipt list and the reject list as the field instances themselves,
        /// and true when either is non-empty. In background mode it first runs a due scan with an
        /// empty dir_in, which refreshes only the XML lists. In other modes it returns whatever the
        /// last enum_files_by_mask pass left.
        /// </summary>
        public bool get_kvit_response_list(out SortedList<string, CbaKvit311Response> kvit_21_list, out SortedList<string, CbaRejectResponse> rej_list)
        {
            if (background_mode == true)
            {
                string pr_txt = "";
                if (in_foiv_mode == EFns311OptInArchSorting.FNS_IN_SORT_311_SMEV_FNS)
                {
                    pr_txt = "ФНС";
                }
                else if (in_foiv_mode == EFns311OptInArchSorting.FNS_IN_SORT_311_SMEV_FSR)
                {
                    pr_txt = "СФР";
                }
                // Same scheduling rule as enum_files_by_mask, with its own label.
                bool time_for_rcvr = RCSmevInReqDispatcher.try_run_smev_by_rule_id(smev_req_monitor, 
                    fns_cfg.ex_sett_smev_in_scan_period_sec, rule_id, "311-П подтверждения " + pr_txt);
                if (scan_always == true)
                {
                    time_for_rcvr = true;
                }                
                if (time_for_rcvr)
                {
                    // An empty dir_in makes prepare_root_in_dir return right after the XML scan.
                    prepare_root_in_dir("");
                }
            }
            // This fresh list is returned only when the mode is neither FNS nor SFR.
            kvit_21_list = new SortedList<string, CbaKvit311Response>();
            if (in_foiv_mode == EFns311OptInArchSorting.FNS_IN_SORT_311_SMEV_FNS)
            {
                kvit_21_list = this.in_kvits_list_fns;
            }
            else if (in_foiv_mode == EFns311OptInArchSorting.FNS_IN_SORT_311_SMEV_FSR)
            {
                kvit_21_list = this.in_kvits_list_sfr;
            }
            // The reject list is shared by both directions and is returned as is.
            rej_list = this.in_response_list;
            
            // True when there is at least one receipt or reject to handle.
            return (kvit_21_list.Count > 0 || rej_list.Count > 0);
        }
    }
}
