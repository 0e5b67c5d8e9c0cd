/*
 * Turns one outgoing file into a request row in the nbki_requests table. The file is first
 * classified by name into one of four flow types and copied into a per-call cache folder. Then,
 * depending on the flow and on sign_and_pack_in_files, it is signed, zipped, ZST-packed or
 * encrypted. The constructor prepares a timestamped base cache folder and picks the matching info
 * and error notifications. process_es_out is then called per file, each call taking the next
 * numbered subfolder; its results feed send_notifyes, while collected errors feed
 * send_notifyes_on_out_proc_errors.
 */
#region Usings

using System;
using System.Windows.Forms;
using System.Collections.Generic;
using System.IO;
using System.Security;

using ICSharpCode.SharpZipLib.Zip;

using ixvobex;
using nbki_workflow;

#endregion

namespace nbki_workflow
{
    internal class RCNbkiOutContext
    {
        #region static methods

        /// <summary>
        /// Accepts names of the form &lt;user&gt;_..._af, compared lowercased, after dropping the
        /// outer extension and stripping at most one inner one. The signed-and-packed form needs an
        /// inner .zst and an outer .sig or .p7s: for user Bank, BANK_12_AF.zst.p7s gives tmp_fname
        /// bank_12_af, extension .p7s and extension_in .zst, and passes. Otherwise only a single
        /// .xml extension passes, as in bank_12_af.xml.
        /// </summary>
        public static bool check_is_scam_info_signed_file( string full_f_name, string user_name, bool is_signed_and_packed )
        {
            string extension = "";
            string extension_in = "";
            string tmp_fname = Path.GetFileNameWithoutExtension( full_f_name ).ToLower(); ;
            extension = Path.GetExtension( full_f_name ).ToLower();
            extension_in = Path.GetExtension( tmp_fname ).ToLower();

            if( extension_in != "" )
                tmp_fname = Path.GetFileNameWithoutExtension( tmp_fname );

            if( !tmp_fname.StartsWith( user_name.ToLower() + "_" ) )
                return false;

            if( !tmp_fname.EndsWith( "_af" ) )
                return false;

            if( is_signed_and_packed )
            {
                if( extension_in != ".zst" )
                    return false;

                if( !( extension == ".sig" || extension == ".p7s" ) )
                    return false;
            }
            else
            {
                if( extension_in != "" || extension != ".xml" )
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Recognizes plain history files: exactly one extension, .xml, a lowercased &lt;user&gt;_
        /// prefix, and no _af suffix, which keeps them apart from files accepted by
        /// check_is_scam_info_signed_file. For user Bank, bank_12.xml passes; bank_12_af.xml and
        /// bank_12.zst.xml do not.
        /// </summary>
        public static bool check_is_file_cr_history( string full_f_name, string user_name )
        {
            string extension = "";
            string extension_in = "";
            string tmp_fname = Path.GetFileNameWithoutExtension( full_f_name ).ToLower();

            extension = Path.GetExtension( full_f_name ).ToLower();
            extension_in = Path.GetExtension( tmp_fname ).ToLower();

            if( extension != ".xml" )
                return false;

            if( extension_in != String.Empty )
                return false;

            if( !tmp_fname.StartsWith( user_name.ToLower() + "_" ) )
                return false;

            if( tmp_fname.EndsWith( "_af" ) )
                return false;

            return true;
        }

        /// <summary>
        /// Probes whether nbki_requests_id_seq already existed. If it was missing, it is created
        /// here starting at 2000000, so a read at or above that value marks the service inactive
        /// and the sequence is dropped again. Only a pre-existing sequence that still returns a
        /// value below 2000000 counts as active, and the probe itself consumes one sequence value.
        /// </summary>
        public static bool check_nkbi_service_active_db( PsDb db_conn )
        {
            bool _nbki_service_active = true;

            db_conn.do_command_query( "CREATE SEQUENCE IF NOT EXISTS nbki_requests_id_seq AS integer START WITH 2000000 INCREMENT BY 1 NO MINVALUE NO MAXVALUE CACHE 1", true, true );

            long test_val = db_conn.get_seq_and_incr( "nbki_requests_id_seq", true );
            if( test_val >= 2000000 )
            {
                _nbki_service_active = false;
                db_conn.do_command_query( "DROP SEQUENCE nbki_requests_id_seq", true, true );
            }

            return _nbki_service_active;
        }

        #endregion

        #region common methods
        /// <summary>
        /// Treats a name as already sent when any nbki_requests row has a request_fn ending with
        /// it, compared case-insensitively. request_fn holds the full envelope path, hence the
        /// leading wildcard.
        /// </summary>
        public bool is_out_fname_unique( string short_env_name )
        {
            DateTime date_check = DateTime.Now.AddDays( -5 );

            long nbki_requests_num =
                db_conn.do_scalar_query(
                    "SELECT COUNT(*) FROM nbki_requests WHERE request_fn ILIKE " + sql_utils.StrVal( "%" + short_env_name ),
                    true,
                    true
                );

            if( nbki_requests_num > 0 )
                return false;

            return true;
        }
        #endregion

        public const string nbki_service_name = "\"НБКИ-сервис\"";

        #region context-specific members

        /// <summary>
        /// Per-context folder, created once in init_dirs; each call's working subfolder is placed
        /// under it.
        /// </summary>
        protected string tmp_cache_dir_base = "";
        /// <summary>
        /// Working folder of the file currently being processed, replaced on each
        /// get_new_es_cache_dir call.
        /// </summary>
        protected string local_cache_dir = "";

        /// <summary>
        /// Next subfolder number. It starts at 1 and only grows, so subfolders within one context
        /// never repeat.
        /// </summary>
        protected int sub_dir_idx = 1;

        protected int current_rule_id = -1;

        /// <summary>
        /// When true, input files are plain and this context signs and packs them itself. When
        /// false, they arrive already signed or packed, and the name checks expect that form.
        /// </summary>
        protected bool sign_and_pack_in_files;

        protected PsDb db_conn;
        protected List<RCNbkiFlowType> flow_types;

        protected string st_user_name = "";

        protected string kvit_backup_dir_path = "";
        protected string kvit_abs_dir_path = "";

        protected RCWorkContext work_context;

        /// <summary>
        /// Filled in the constructor and afterwards only read by the two notification senders.
        /// </summary>
        protected List<RCNotifyNbki> notifyes_out_errors = new List<RCNotifyNbki>();
        protected List<RCNotifyNbki> notifyes_out_info = new List<RCNotifyNbki>();
        #endregion

        #region context methods

        /// <summary>
        /// Copies settings and creates the cache base folder at once, so a folder problem throws
        /// here. It then splits the given notifications: only RCNotifyNbki entries that
        /// check_flow_on_list accepts for these flow types are kept. Error entries are kept only
        /// when send_on_proc_out_error is set, and other sub-types are dropped.
        /// </summary>
        public RCNbkiOutContext( 
            string prog_dir, 
            RCWorkContext _work_context, 
            string _st_user_name, 
            List<RCNbkiFlowType> fts, 
            PsDb _db_conn,
            List<RCNotify> notifyes,
            string _backup_kvit_dir_path, 
            string _kvit_abs_path,
            bool _sign_and_pack_files,
            int __rule_id
        )
        {
            current_rule_id = __rule_id;
            sign_and_pack_in_files = _sign_and_pack_files;

            db_conn = _db_conn;

            init_dirs( prog_dir );

            work_context = _work_context;

            kvit_backup_dir_path = _backup_kvit_dir_path;
            kvit_abs_dir_path = _kvit_abs_path;

            flow_types = fts;
            st_user_name = _st_user_name;

            for( int i = 0; i < notifyes.Count; i++ )
            {
                RCNotifyNbki notyf_nbki_tmp = notifyes[ i ] as RCNotifyNbki;

                if( notyf_nbki_tmp == null || !notyf_nbki_tmp.check_flow_on_list( flow_types ) )
                    continue;

                if( notyf_nbki_tmp.not_sub_type == RCNotifyNbkiType.NOTIFY_NBKI_OUT_ERR && notyf_nbki_tmp.send_on_proc_out_error )
                    notifyes_out_errors.Add( notyf_nbki_tmp );
                else if( notyf_nbki_tmp.not_sub_type == RCNotifyNbkiType.NOTIFY_NBKI_OUT_INFO )
                    notifyes_out_info.Add( notyf_nbki_tmp );
            }
        }

        /// <summary>
        /// For rule 7 and sub_dir_idx 3 this creates &lt;base&gt;\rc_rl_id_7_00003 and advances the
        /// counter to 4. D5 pads to five digits; larger numbers simply grow wider.
        /// </summary>
        protected void get_new_es_cache_dir()
        {
            local_cache_dir = tmp_cache_dir_base + "\\rc_rl_id_" + current_rule_id.ToString() + "_" + sub_dir_idx.ToString( "D5" );
            Directory.CreateDirectory( local_cache_dir );

            sub_dir_idx += 1;
        }

        /// <summary>
        /// Builds &lt;prog_dir&gt;\nbki_out\out_&lt;timestamp&gt;_&lt;guid&gt;, where the GUID
        /// keeps contexts created in the same second apart. Both folders are checked after
        /// creation, and a missing one throws. Older out_ folders under nbki_out are then cleared
        /// with argument 20; a clearing error only yields a warning event and does not stop the
        /// context.
        /// </summary>
        protected void init_dirs( string _prog_data_dir )
        {
            string _gf_str = base_utils.create_file_guid();
            string data_parent_dir_path = _prog_data_dir + "\\" + "nbki_out";
            string current_date_str = DateTime.Now.ToString( "yyyy_MM_dd_HH_mm_ss_" );

            if( !Directory.Exists( data_parent_dir_path ) )
                Directory.CreateDirectory( data_parent_dir_path );

            if( !Directory.Exists( data_parent_dir_path ) )
                throw new SystemException( $"Не удалось инициализировать папку \"{ data_parent_dir_path }\"" );

            tmp_cache_dir_base = data_parent_dir_path + "\\" + "out_" + current_date_str + _gf_str;
            Directory.CreateDirectory( tmp_cache_dir_base );

            if( !Directory.Exists( tmp_cache_dir_base ) )
                throw new SystemException( $"Не удалось инициализировать папку \"{ tmp_cache_dir_base }\"" );

            string strerr = "";

            file_utils.clear_subfolder_older( data_parent_dir_path + "\\", 20, "out_", out strerr );

            if( strerr != "" )
                new REvent( ELogLevel.UA_LOG_WARN, ELogType.UA_LOGT_SYSTEM, "Ошибка очистки временной папки для VBK181", strerr );
        }

        /// <summary>
        /// Zips each file under its bare file name with Zip64 disabled. Any exception, whether from
        /// reading a source or writing the archive, becomes err_msg plus a false result;
        /// process_es_out detects the failure through the non-empty err_msg.
        /// </summary>
        protected bool make_out_zip_file( List<string> files, string dest_file, out string err_msg )
        {
            err_msg = "";

            try
            {
                FileStream fs = new FileStream( dest_file, FileMode.Create, FileAccess.Write, FileShare.Read );

                ZipOutputStream zos = new ZipOutputStream( fs );
                zos.UseZip64 = ICSharpCode.SharpZipLib.Zip.UseZip64.Off;

                for( int i = 0; i < files.Count; i++ )
                {
                    byte[] buffer = File.ReadAllBytes( files[ i ] );

                    ICSharpCode.SharpZipLib.Zip.ZipEntry new_zip_entry = new ICSharpCode.SharpZipLib.Zip.ZipEntry( Path.GetFileName( files[ i ] ) );
                    zos.PutNextEntry( new_zip_entry );
                    zos.Write( buffer, 0, buffer.Length );
                    zos.CloseEntry();
                }
                fs.Flush();
                zos.Close();

            }
            catch( Exception e )
            {
                err_msg = "Ошибка упакавки в zip: " + e.Message;
                return false;
            }

            return true;
        }

        /// <summary>
        /// Reserves a request id from nbki_requests_id_seq, taking a second value if the first is 1
        /// or less. It then inserts a row with state 0 and active 1, whose stream is the flow type
        /// value and whose request_fn is the envelope path, passed as a bound parameter. The id is
        /// returned so the caller can store it with the cached result.
        /// </summary>
        protected long send_to_nbki_service( string env_path, RCNbkiFlowType flow_tp )
        {
            long nbki_service_id = db_conn.get_seq_and_incr( "nbki_requests_id_seq", true );
            if( nbki_service_id <= 1 )
                nbki_service_id = db_conn.get_seq_and_incr( "nbki_requests_id_seq", true );

            db_conn.do_command_query_par(
                "INSERT INTO nbki_requests(id, stream, state, request_fn, active) VALUES(" + nbki_service_id.ToString() + "," + flow_tp.val.ToString() + ", 0, :param01, 1)",
                new string[] { env_path },
                true, true
            );

            return nbki_service_id;

        }

        #endregion

        /// <summary>
        /// Processes one source file end to end. It returns true with res_info set, or false with
        /// err_msg; every exception after the flow check is caught here, so the caller never sees
        /// it. added_in_files receives the companion signature file found beside the source, so the
        /// caller can handle it together with the source.
        /// </summary>
        public bool process_es_out( 
            string source_es_path,
            out List<string> added_in_files,
            RCCryptoContact cc_from,
            RCCryptoContact cc_to,
            out string err_msg,
            out RCNbkiOutResultData res_info )
        {
            bool is_on_success_train = true;

            err_msg = "";
            res_info = null;

            added_in_files = new List<string>();

            string orig_file_dir = Path.GetDirectoryName( source_es_path );
            List<string> create_files = new List<string>();

            List<string> src_copy_files = new List<string>();
            src_copy_files.Add( source_es_path );

            // Each call gets a fresh subfolder, so a same-named file from an earlier call never
            // collides with File.Copy, which throws on an existing target.
            get_new_es_cache_dir();

            // checking input flow file

            bool can_scam_signed_and_packed = false;
            bool can_scam_to_pack = false;
            bool is_history_raw = false;
            bool is_history_pack = false;

            // Records which of the flow values 0 to 3 are configured; any other value is ignored
            // here.
            for( int i = 0; i < flow_types.Count; i++ )
            {
                if( flow_types[ i ].val == 3 )
                    can_scam_to_pack = true;

                if( flow_types[ i ].val == 1 )
                    is_history_raw = true;

                if( flow_types[ i ].val == 2 )
                    can_scam_signed_and_packed = true;

                if( flow_types[ i ].val == 0 )
                    is_history_pack = true;
            }

            RCNbkiFlowType fl_tp = null;

            // The first matching candidate wins, in the order 1, 0, 3, 2. Values 1 and 0 use the
            // same name check, as do 3 and 2, so when both of a pair are configured the earlier
            // one here is always chosen. A file matching neither check leaves fl_tp null and fails
            // just below.
            if( is_history_raw && fl_tp == null && check_is_file_cr_history( source_es_path, st_user_name ) )
                fl_tp = new RCNbkiFlowType( 1 );

            if( is_history_pack && fl_tp == null && check_is_file_cr_history( source_es_path, st_user_name ) )
                fl_tp = new RCNbkiFlowType( 0 );

            if( can_scam_to_pack && fl_tp == null && check_is_scam_info_signed_file( source_es_path, st_user_name, !sign_and_pack_in_files ) )
                fl_tp = new RCNbkiFlowType( 3 );

            if( can_scam_signed_and_packed && fl_tp == null && check_is_scam_info_signed_file( source_es_path, st_user_name, !sign_and_pack_in_files ) )
                fl_tp = new RCNbkiFlowType( 2 );

            string rename_from = "";
            bool was_hard_err = false;

            try
            {
                if( fl_tp == null )
                    throw new SystemException( "Не удалось определить тип входного файла!" );

                string sign_in_path = "";
                string sign_out_path = "";

                rename_from = Path.GetFileName( source_es_path );

                // History input that is not signed here must have a signature beside it. For
                // bank_1.xml, bank_1.xml.sig is preferred over bank_1.xml.p7s, and whichever is
                // found is copied and reported to the caller.
                if( fl_tp.is_history_info_type() && !sign_and_pack_in_files )
                {
                    string sig_path = source_es_path + ".sig";
                    string p7s_path = source_es_path + ".p7s";

                    if( File.Exists( sig_path ) )
                        sign_out_path = sig_path;
                    else if( File.Exists( p7s_path ) )
                        sign_out_path = p7s_path;
                    else
                        throw new Exception( "Не найден связанный файл подписи!" );

                    added_in_files.Add( sign_out_path );
                    src_copy_files.Add( sign_out_path );
                }

                // Scam-info input arrives already packed and signed, so up to two extensions are
                // stripped to rebuild the plain name kept as rename_from: bank_1_af.zst.sig
                // becomes bank_1_af.xml.
                if( fl_tp.is_scam_info_type() && !sign_and_pack_in_files )
                {
                    if( Path.GetExtension( rename_from ) != "" )
                    {
                        rename_from = Path.GetFileNameWithoutExtension( rename_from );
                    }

                    if( Path.GetExtension( rename_from ) != "" )
                    {
                        rename_from = Path.GetFileNameWithoutExtension( rename_from );
                    }

                    rename_from = rename_from + ".xml";
                }

                string history_pack_file = "";

                // This is simply the cache copy of the source file; all later packing starts from
                // it.
                string zip_in_path = Path.Combine( local_cache_dir, Path.GetFileName( source_es_path ) );

                if( sign_out_path != "" )
                {
                    sign_in_path = Path.Combine( local_cache_dir, Path.GetFileName( sign_out_path ) );
                    File.Copy( sign_out_path, sign_in_path );
                }

                File.Copy( source_es_path, zip_in_path );

                if( sign_and_pack_in_files )
                {
                    // Signs the cache copy into a detached .sig. was_hard_err marks this stretch
                    // so that a failure is reported as a signing error.
                    if( fl_tp.is_history_info_type() )
                    {
                        was_hard_err = true;

                        sign_in_path = Path.Combine( local_cache_dir, Path.GetFileName( zip_in_path ) + ".sig" );

                        RCCryptoContext.SignFile_crypt_cp(
                            zip_in_path,
                            sign_in_path,
                            true,
                            cc_from,
                            true,
                            local_cache_dir
                            );

                        was_hard_err = false;
                    }

                    // For bank_1_af.xml, the copy is packed into bank_1_af.zst by replacing its
                    // last four characters. That archive is then signed into bank_1_af.zst.sig,
                    // which becomes the file that is sent.
                    if( fl_tp.is_scam_info_type() )
                    {
                        create_files.Add( zip_in_path );

                        // need to pack to zst
                        string arj_in_path = zip_in_path.Remove( zip_in_path.Length - 4, 4 ) + ".zst";

                        string err_descr_pack = "";
                        if( !CRMyArj.ZstFiles( new List<string>() { zip_in_path }, arj_in_path, out err_descr_pack ) )
                            throw new SystemException( "Ошибка упаковки в ZST: " + err_descr_pack );

                        create_files.Add( arj_in_path );

                        history_pack_file = arj_in_path + ".sig";

                        was_hard_err = true;

                        RCCryptoContext.SignFile_crypt_cp(
                            arj_in_path,
                            history_pack_file,
                            false,
                            cc_from,
                            true,
                            local_cache_dir
                            );

                        was_hard_err = false;
                    }
                }

                // History files are zipped together with their signature, for example bank_1.xml
                // and bank_1.xml.sig into bank_1.zip. The zip is then encrypted for cc_to into
                // bank_1.zip.enc, which becomes the envelope.
                if( fl_tp.is_history_info_type() )
                {
                    string history_zip_file_name = zip_in_path.Substring( 0, zip_in_path.Length - 4 ) + ".zip";

                    create_files.Add( zip_in_path );
                    create_files.Add( sign_in_path );

                    string err_descr_pack = "";
                    make_out_zip_file( create_files, history_zip_file_name, out err_descr_pack );
                    if( err_descr_pack != "" )
                        throw new Exception( err_descr_pack );

                    create_files.Add( history_zip_file_name );

                    history_pack_file = history_zip_file_name + ".enc";
                    RCCryptoContext.EncryptFile(
                        history_zip_file_name,
                        history_pack_file,
                        new List<RCCryptoContact>() { cc_to },
                        RCCryptoContext.get_crypto_alg_oid_by_st( "" )
                    );
                }
                else if( fl_tp.is_scam_info_type() && !sign_and_pack_in_files )
                {
                    // Scam-info input that is not packed here is sent exactly as received.
                    history_pack_file = zip_in_path;
                }


                // Uniqueness is checked on the final envelope name before anything is registered,
                // so a resent file fails without creating a new request row.
                string check_file_for_unique = Path.GetFileName( history_pack_file );
                if( !is_out_fname_unique( check_file_for_unique ) )
                    throw new Exception( "Отправляемый файл не прошел проверку по уникальности имени (был отправлен ранее) - " + check_file_for_unique );

                // The envelope is copied into envelope_send_copy before the request is inserted,
                // and it is this copy's path that the cached result keeps.
                string envelope_copy_dir = local_cache_dir + "\\envelope_send_copy";
                Directory.CreateDirectory( envelope_copy_dir );

                string envelope_copy_path = Path.Combine( envelope_copy_dir, Path.GetFileName( history_pack_file ) );
                File.Copy( history_pack_file, envelope_copy_path );

                // From this point a request row exists. An error in the later steps still returns
                // false, but the inserted row remains.
                long nbki_req_num = send_to_nbki_service( history_pack_file, fl_tp );

                // The request number is narrowed to uint for the cached data.
                RCNbkiCachedResultData cached_data = RCNbkiCachedResultData.create_new(
                    local_cache_dir,
                    orig_file_dir,
                    rename_from,
                    kvit_backup_dir_path,
                    kvit_abs_dir_path,
                    envelope_copy_path,
                    fl_tp,
                    (uint)nbki_req_num
                );

                string saved_file_path = "";
                if( !cached_data.save( out saved_file_path ) )
                    throw new Exception( "Ошибка сохранения файла " + Path.GetFileName( saved_file_path ) );

                // The result carries the created files and the source copies, and it is also
                // registered in RCNbkiRuntimeData.
                res_info = new RCNbkiOutResultData( cached_data, create_files, src_copy_files, current_rule_id, nbki_req_num );
                RCNbkiRuntimeData.add_new_out_proc_res( res_info );
            }
            catch( Exception e ) 
            {
                // was_hard_err is still true only when the exception came from inside one of the
                // marked signing calls.
                if( was_hard_err )
                    err_msg = "Ошибка на этапе формирования подписи: " + e.Message;
                else
                    err_msg = e.Message;

                return false;
            }

            return is_on_success_train;
        }

        /// <summary>
        /// Sends info notifications for finished results, grouped by flow type. For each configured
        /// flow type and each info notification, the results of that type whose source folder the
        /// notification accepts through check_flow_on go out as one batch. Nothing is sent for an
        /// empty list or when the current SMTP settings have noter_on off. For example, two flow
        /// types and three notifications allow up to six sends.
        /// </summary>
        public void send_notifyes( bool was_test_mode, List<RCNbkiOutResultData> forgotten_results_data )
        {
            if( forgotten_results_data.Count == 0 )
                return;

            RCSmtpNoterConfig noter_config_curr = new RCLocalDbConfig( db_conn ).get_current_smtp_noter_config();

            if( !noter_config_curr.noter_on )
                return;

            foreach( RCNbkiFlowType fl_type_curr in flow_types )
            {
                for( int i = 0; i < notifyes_out_info.Count; i++ )
                {
                    List<RCNbkiOutResultData> filtered_for_notifyes_data = new List<RCNbkiOutResultData>();

                    for( int j = 0; j < forgotten_results_data.Count; j++ )
                    {
                        if( forgotten_results_data[ j ].get_flow_type.val != fl_type_curr.val )
                            continue;

                        if( notifyes_out_info[ i ].check_flow_on( fl_type_curr, forgotten_results_data[ j ].get_source_es_dir() ) )
                            filtered_for_notifyes_data.Add( forgotten_results_data[ j ] );
                    }

                    if( filtered_for_notifyes_data.Count > 0 )
                        notifyes_out_info[ i ].send_on_out_es_sended( noter_config_curr, fl_type_curr, filtered_for_notifyes_data, was_test_mode );
                }
            }
        }

        /// <summary>
        /// Sends the whole error list, with the same source mask, to every error notification kept
        /// by the constructor. Nothing is sent when notifications are off in the current SMTP
        /// settings or when the list is empty. Unlike send_notifyes, it reads the SMTP settings
        /// before checking the list.
        /// </summary>
        public void send_notifyes_on_out_proc_errors( string source_dir_mask, List<REventRuleFileError> errors_list, bool was_test )
        {
            RCSmtpNoterConfig noter_config_curr = new RCLocalDbConfig( db_conn ).get_current_smtp_noter_config();

            if( !noter_config_curr.noter_on )
            {
                return;
            }

            if( errors_list.Count > 0 )
            {
                for( int i = 0; i < notifyes_out_errors.Count; i++ )
                {
                    notifyes_out_errors[ i ].send_on_out_proc_errors( source_dir_mask, noter_config_curr, errors_list, was_test );
                }
            }
        }

    }
}
