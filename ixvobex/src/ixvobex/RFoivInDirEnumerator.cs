/*
 * Holds two unrelated workers. RFoivInDirEnumerator narrows the database-to-directory enumerator
 * to one flow: its constructor chooses the rule name from the flow code and a test flag. It copies
 * files under their own names and leaves file recognition to
 * RCRFoivFactory.check_incoming_arch_rfoiv_name. CbSmevDirOutContext scans one directory of sent
 * adapter XML envelopes. From each file it reads MessageId, clientId and the request id, and
 * stores the message id in the matching s_fns_files row. Static flags then trigger increments of
 * the 311 and 440 state sequences, at most once per ten minutes each. The statics are shared by
 * every instance.
 */
using System;
using System.IO;
using System.Collections.Generic;

using Microsoft.Win32;
using System.Windows.Forms;
using Npgsql;
using epvv_workflow;



namespace ixvobex
{
    class RFoivInDirEnumerator : CbP5DirEnumerator
    {
        /// <summary>
        /// Holds a copy of the flow code taken in the constructor, not the caller's object, and
        /// passes it to every name check.
        /// </summary>
        protected EnRFoivCharterType chapter_type = new EnRFoivCharterType();

        /// <summary>
        /// The base constructor receives null and so leaves its list empty; the list is then
        /// rebuilt here. An unknown flow code leaves it empty, and no messages are imported.
        /// </summary>
        public RFoivInDirEnumerator( PsDb _db_conn, EnRFoivCharterType flow_type, bool is_test ) : 
                base( _db_conn, null )
        {
            chapter_type.val = flow_type.val;

            in_rule_names = new List<string>();

            // @wz - 550
            // @sz - 1459
            // @tr - 181
            // @tz - 4512 F
            // @xz - 4498
            // @fz - 407

            if( ( flow_type.val == "wz" ) && ( !is_test ) )
                in_rule_names.Add("СФМиВК550_входящие");
            if( ( flow_type.val == "wz" ) && ( is_test ) )
                in_rule_names.Add("СФМиВК550_входящие_тестовый");

            if( ( flow_type.val == "sz" ) && ( !is_test ) )
                in_rule_names.Add("СФМиВК1459_входящие");
            if( ( flow_type.val == "sz" ) && ( is_test ) )
                in_rule_names.Add("СФМиВК1459_входящие_тестовый");

            if( ( flow_type.val == "tz" ) && ( !is_test ) )
                in_rule_names.Add("СФМиВК4512_входящие");
            if( ( flow_type.val == "tz" ) && ( is_test ) )
                in_rule_names.Add("СФМиВК4512_входящие_тестовый");

            if( ( flow_type.val == "xz" ) && ( !is_test ) )
                in_rule_names.Add("СФМиВК4498_входящие");
            if( ( flow_type.val == "xz" ) && ( is_test ) )
                in_rule_names.Add("СФМиВК4498_входящие_тестовый");

            if( ( flow_type.val == "fz" ) && ( !is_test ) )
                in_rule_names.Add("СФМиВК407_входящие");
            if( ( flow_type.val == "fz" ) && ( is_test ) )
                in_rule_names.Add("СФМиВК407_входящие_тестовый");

            if( ( flow_type.val == "tr" ) && ( !is_test ) )
                in_rule_names.Add("СФМиВК_ВБК181_входящие");
            if( ( flow_type.val == "tr" ) && ( is_test ) )
                in_rule_names.Add("СФМиВК_ВБК181_входящие_тестовый");

            // АЛРАС ЕГРЗ, вбк11/37/60
            if( ( flow_type.val == "yz" ) && ( !is_test ) )
                in_rule_names.Add("СФМиВК_ВБК181_входящие");
            // The "yz" code maps to the same pair of rule names as "tr", so both flows read the
            // same incoming messages.
            if( ( flow_type.val == "yz" ) && ( is_test ) )
                in_rule_names.Add("СФМиВК_ВБК181_входящие_тестовый");
        }

        /// <summary>
        /// Files keep their own names with no id prefix, so files of the same name from different
        /// messages go to the same destination path.
        /// </summary>
        public override string adjust_fname_to_local_dir( long f_id, string short_f_name )
        {
            return short_f_name;
        }

        /// <summary>
        /// Leaves out only signature files that the factory does not recognise as archive names;
        /// every other file stays in the listing.
        /// </summary>
        public override bool exclude_fname_from_enum( string full_f_name )
        {
            bool is_signfile;
            bool is_arch_rfoiv_file = RCRFoivFactory.check_incoming_arch_rfoiv_name( full_f_name, chapter_type, out is_signfile );
            if( ( is_signfile ) && ( !is_arch_rfoiv_file ) )
                return true;
            return false;
        }

        /// <summary>
        /// Unlike the base check, the two results are independent. The message is accepted if any
        /// name is recognised, and marked read if any name is reported as a signature. A message
        /// whose only signature is unrecognised is therefore marked read without being copied.
        /// </summary>
        public override bool check_short_file_names( List<string> names, out bool set_readed )
        {
            set_readed = false;
            bool res = false;

            for( int i = 0; i < names.Count; i++ )
            {
                bool is_signfile;
                if( RCRFoivFactory.check_incoming_arch_rfoiv_name( names[i], chapter_type, out is_signfile ) )
                    res = true;
                if( is_signfile )
                    set_readed = true;
            }

            return res;
        }
    }

    /// <summary>
    /// One instance watches at most one directory; check_dir does all of its work.
    /// </summary>
    public class CbSmevDirOutContext
    {
        /// <summary>
        /// Last time the 311 sequence was increased, or MinValue if never. The matching flag means
        /// a change is waiting for that increase.
        /// </summary>
        protected static DateTime last_db_311_sec_update_time = DateTime.MinValue;
        protected static bool     db_update_flag_311 = false;

        protected static DateTime last_db_440_sec_update_time = DateTime.MinValue;
        protected static bool     db_update_flag_440 = false;

        private int scan_period_sec;
        private bool disp_smev_reqs;
        protected PsDb db_conn;
        protected string search_dir_path = "";

        /// <summary>
        /// Reads both configs once. Whichever mode is non-null selects the directory, and a
        /// matching 311 mode overrides a 440 choice. If neither mode matches, the path stays empty
        /// and check_dir only handles sequence updates.
        /// </summary>
        public CbSmevDirOutContext( PsDb _db_conn, EFns311OptInArchSorting? _in_311_mode, EFns440OptInArchSorting? _in_440_mode )
        {
            db_conn = _db_conn;
            List<string> smev_dirtories = new List<string>();

            RCFnsConfig fconf = new RCLocalDbConfig(db_conn).get_current_fns311440_config();
            RCSmev311Config sfsconf = new RCLocalDbConfig(db_conn).get_current_smev_311_config();
            scan_period_sec = fconf.ex_sett_smev_in_scan_period_sec;

            // Only non-empty configured directories are collected before being handed to the
            // dispatcher.
            if( fconf.get_smev_sent_dir_6952() != "" )
                smev_dirtories.Add( fconf.get_smev_sent_dir_6952() );

            if( fconf.get_smev_sent_dir_ens403() != "" )
                smev_dirtories.Add( fconf.get_smev_sent_dir_ens403() );

            if( sfsconf.get_smev_sent_dir_fns311() != "" )
                smev_dirtories.Add( sfsconf.get_smev_sent_dir_fns311() );
            if( sfsconf.get_smev_sent_dir_sfr311() != "" )
                smev_dirtories.Add( sfsconf.get_smev_sent_dir_sfr311() );

            RCSmevInReqDispatcher.refine_out_scan_dirs_list( smev_dirtories );
            disp_smev_reqs = RCLocalDbConfig.get_smev_req_disp_evt_monitoring_on(db_conn);

            if( _in_440_mode != null )
            {
                if( _in_440_mode == EFns440OptInArchSorting.FNS_IN_SORT_SMEV_403 )
                    search_dir_path = fconf.get_smev_sent_dir_ens403();
                if( _in_440_mode == EFns440OptInArchSorting.FNS_IN_SORT_SMEV_6952 )
                    search_dir_path = fconf.get_smev_sent_dir_6952();
            }
            if( _in_311_mode != null )
            {
                if( _in_311_mode == EFns311OptInArchSorting.FNS_IN_SORT_311_SMEV_FNS )
                    search_dir_path = sfsconf.get_smev_sent_dir_fns311();
                if( _in_311_mode == EFns311OptInArchSorting.FNS_IN_SORT_311_SMEV_FSR )
                    search_dir_path = sfsconf.get_smev_sent_dir_sfr311();
            }
        }

        /// <summary>
        /// Looks for one row with this request id and client id, an outgoing path and no message id
        /// yet. Once a row receives its id it no longer matches, so a repeated envelope changes
        /// nothing.
        /// </summary>
        protected void save_db_msg_id( string found_client_id, string found_zapr_id, string found_message_id, out bool was_440_upd, out bool was_311_upd )
        {
            was_311_upd = false;
            was_440_upd = false;
            EFnsVolumeType volumeType = EFnsVolumeType.FNS_VOLUME_440;

            NpgsqlDataReader q = null;
            db_conn.do_exec_query_par( "SELECT _tr_file_id, volume_id FROM s_fns_files WHERE " +
                "smev_zapros_id=:param01 AND " +
                "smev_tran_out_cba_path IS NOT NULL AND " +
                "smev_client_id=:param02 " + 
                " AND smev_message_id IS NULL" +
                " LIMIT 1", new string[]{ found_zapr_id, found_client_id }, out q, true, true );
            // делать апдейт будем по _tr_file_id, но его может не быть - в строгом контролере ответ из архива не сохраняем ( только в tr_)!
            // наличие volume_id дает четкое понимание 440 или 311 volume
            long tr_files_id = 0;
            if( q.Read() )
            {
                // A null _tr_file_id is left as 0, which skips the update below; the volume flags
                // are set only when an update is made.
                if( q["_tr_file_id"] != DBNull.Value )
                    tr_files_id = ( int ) q["_tr_file_id"];
                volumeType = ( EFnsVolumeType ) ( ( short ) ( q["volume_id"] ) );
            }
            q.Close();
            if( tr_files_id > 0 )
            {
                if( volumeType == EFnsVolumeType.FNS_VOLUME_311 )
                    was_311_upd = true;
                else if( volumeType == EFnsVolumeType.FNS_VOLUME_440 )
                    was_440_upd = true;
                // The message id is bound as a parameter, and the numeric row id is appended as
                // text.
                db_conn.do_command_query_par( "UPDATE s_fns_files SET smev_message_id = :param01 WHERE " +
                    " _tr_file_id= " + tr_files_id.ToString(), new string[]{ found_message_id }, true, true );
            }
        }

        /// <summary>
        /// Each of the three values comes from the first matching element only. An empty value
        /// stops the method before any database work, with both flags left false.
        /// </summary>
        protected void analyze_and_check_db_cba_out_message( string cba_xml_path, out bool was_440_out_updated, out bool was_311_out_updated )
        {
            was_311_out_updated = false;
            was_440_out_updated = false;
            try
            {
                string message_id = "";
                string client_id = "";
                string zapros_id = "";
                System.Xml.XmlDocument doc = new System.Xml.XmlDocument();
                doc.Load( cba_xml_path );
                var b = doc.GetElementsByTagName( "smevMetadata", "*" );
                if( b.Count > 0 )
                {
                    foreach( System.Xml.XmlNode elem in b[ 0 ].ChildNodes )
                    {
                        if( ( elem.NodeType == System.Xml.XmlNodeType.Element ) && ( elem.LocalName == "MessageId" ) )
                        {
                            message_id = elem.InnerText.Trim();
                            break;
                        }
                    }
                }
                if( message_id == "" )
                    return;
                b = doc.GetElementsByTagName( "RequestMetadata", "*" );
                if( b.Count > 0 )
                {
                    foreach( System.Xml.XmlNode elem in b[ 0 ].ChildNodes )
                    {
                        if( ( elem.NodeType == System.Xml.XmlNodeType.Element ) && ( elem.LocalName == "clientId" ) )
                        {
                            client_id = elem.InnerText.Trim();
                            break;
                        }
                    }
                }
                if( client_id == "" )
                    return;
                b = doc.GetElementsByTagName( "MessagePrimaryContent", "*" );
                if( b.Count > 0 )
                {
                    foreach( System.Xml.XmlNode elem in b[ 0 ].ChildNodes )
                    {
                        // Stops at the first child whose local name ends in "request", in any
                        // case, even if it carries neither attribute.
                        if( ( elem.NodeType == System.Xml.XmlNodeType.Element ) && ( elem.LocalName.ToLower().EndsWith( "request" ) ))
                        {
                            if( elem.Attributes[ "ИдЗапрос" ] != null ) 
                            {
                                zapros_id = elem.Attributes[ "ИдЗапрос" ].Value.Trim();
                                break;
                            }
                            else if( elem.Attributes[ "ИдЗапроса" ] != null ) // для 1539
                            {
                                zapros_id = elem.Attributes[ "ИдЗапроса" ].Value.Trim();
                                break;
                            }
                            else
                                break;
                        }
                    }
                }
                if( zapros_id == "" )
                    return;
                save_db_msg_id( client_id, zapros_id, message_id, out was_440_out_updated, out was_311_out_updated ); 
            }
            catch( Exception ex )
            {
                new REventTraceDisk( "Ошибка анализа отправленного файла адаптером Минкомсвязи - " + ex.Message );
                return;
            }
        }

        /// <summary>
        /// When a flag is pending, the sequence is increased and the flag cleared only if there was
        /// no earlier increase or the last one is over ten minutes old. Otherwise the flag stays
        /// set for a later call. Example: after an increase at minute 0, a change at minute 3 waits
        /// until the first call after minute 10.
        /// </summary>
        protected void check_db_updates()
        {
            if( db_update_flag_311 )
            {
                if( last_db_311_sec_update_time == DateTime.MinValue )
                    db_update_flag_311 = false;
                else if( last_db_311_sec_update_time.AddMinutes( 10 ) < DateTime.Now )
                    db_update_flag_311 = false;
                if( !db_update_flag_311 )
                {
                    db_conn.get_seq_and_incr("fns311_state_seq");
                    last_db_311_sec_update_time = DateTime.Now;
                }
            }
            if( db_update_flag_440 )
            {
                if( last_db_440_sec_update_time == DateTime.MinValue )
                    db_update_flag_440 = false;
                else if( last_db_440_sec_update_time.AddMinutes( 10 ) < DateTime.Now )
                    db_update_flag_440 = false;
                if( !db_update_flag_440 )
                {
                    db_conn.get_seq_and_incr("fns440_state_seq");
                    last_db_440_sec_update_time = DateTime.Now;
                }
            }
        }
        public void check_dir()
        {
            // Runs before the path check, so pending increases happen even when no directory is
            // configured.
            check_db_updates();
            if( search_dir_path == "" )
                return;

            if( !RCSmevInReqDispatcher.try_run_smev_by_dir_path( disp_smev_reqs, scan_period_sec, search_dir_path ) )
                return;
            
            try
            {
                if( !Directory.Exists( search_dir_path ) )
                {
                    // The warning is logged on every call while the directory is missing.
                    new REvent( ELogLevel.UA_LOG_WARN, ELogType.UA_LOGT_SYSTEM, "Путь для сканирования отправленных сообщ.адаптера - не доступен!", "Путь для сканирования отправленных сообщ.адаптера - не доступен: " + search_dir_path ).log();
                    return;
                }
                DateTime st_time = DateTime.Now;
                // Files come ordered by creation date, with 40000 passed as the cap.
                string[] f_mas = file_utils.get_files_in_folder_by_cr_date( search_dir_path, "*.xml", SearchOption.TopDirectoryOnly, 40000 );
                bool was_311_out_upd = false;
                bool was_440_out_upd = false;
                for( int i = 0; i < f_mas.Length; i++ )
                {
                    // Each path is analysed once and then remembered in the global dictionary,
                    // even when nothing matched, so it is not read again while that dictionary
                    // keeps it.
                    if( !TrGlobal.cba_envelope_dictionary.cba_out_msg_path_exists( f_mas[ i ] ) )
                    {
                        analyze_and_check_db_cba_out_message( f_mas[ i ], out was_440_out_upd, out was_311_out_upd );
                        // The static flags are only ever set here; check_db_updates is the only
                        // code that clears them.
                        if( was_311_out_upd == true )
                            db_update_flag_311 = true;
                        if( was_440_out_upd == true )
                            db_update_flag_440 = true;
                        TrGlobal.cba_envelope_dictionary.add_cba_msg_out_path( f_mas[ i ] );
                        // The elapsed-time check runs only on new files whose index is a nonzero
                        // multiple of 20. Index 20 counts skipped files too, and the scan resumes
                        // with unseen files on the next call.
                        if( i % 20 == 0 && i > 0 )
                            if( ( DateTime.Now - st_time ).TotalSeconds > TrGlobal.cba_scan_timeout_sec )
                                break;
                    }
                }
            }
            catch( SystemException sysex )
            {
                new REvent( sysex ).log();
                return;
            }
        }
    }
}
