/*
 * Turns newly received transport messages recorded in the database into files in a local
 * directory, then lists that directory for processing. enum_files_by_mask drives the cycle:
 * get_new_received_in_msg_ids picks message ids by rule name, and check_short_file_names decides
 * whether a message is copied. Its files are copied under names from adjust_fname_to_local_dir,
 * and update_msg_in_readed marks the message as read once every copy succeeds. Two database
 * layouts are supported, chosen per call. In the newer one, the two parallel out-lists from the id
 * query must reach update_msg_in_readed unchanged, because it pairs them by index.
 */
using System;
using System.Runtime.InteropServices;
using System.IO;
using System.Collections.Generic;

using Microsoft.Win32;
using System.Windows.Forms;
using Npgsql;



namespace ixvobex
{
    /// <summary>
    /// Subclasses reshape the behaviour through the virtual hooks check_short_file_names,
    /// sort_list, adjust_fname_to_local_dir and exclude_fname_from_enum, without touching the
    /// database logic.
    /// </summary>
    class CbP5DirEnumerator : RCFileEnumerator
    {
        protected PsDb db_conn;
        /// <summary>
        /// Rule names looked up in tr_rules; an empty list makes every scan find no messages.
        /// </summary>
        protected List<string> in_rule_names = new List<string>();

        public CbP5DirEnumerator( PsDb _db_conn, string[] _in_rule_names )
        {
            db_conn = _db_conn;
            // A null array is accepted and leaves the list empty.
            if( _in_rule_names != null )
            {
                for( int i = 0; i < _in_rule_names.Length; i++ )
                    in_rule_names.Add( _in_rule_names[i] );
            }
        }

        /// <summary>
        /// Returns distinct message ids to import. In the newer layout it also fills procs_msg_ids
        /// and procs_rules_ids as index-aligned pairs, one pair per (rule, message) link. A message
        /// reached through two rules therefore appears once in the result but twice in the pair
        /// lists.
        /// </summary>
        protected List< long > get_new_received_in_msg_ids( out List< long > procs_rules_ids, 
                                                            out List< long > procs_msg_ids, out bool new_db_ex_mode )
        {
            procs_rules_ids = new List<long>();
            procs_msg_ids = new List<long>();
            new_db_ex_mode = false;

            // Nothing is returned unless the last module check result equals exactly 1.
            List< long > res_list = new List<long>();

            // если нет модуля - выходим
            if( RCP5UpdaterTr.is_rc_tran_module_exists_last_res != 1 )
                return res_list;

            bool rc_vbpr_module_compat = RCP5UpdaterTr.is_rc_tran_module_compatible_epvv_in( db_conn );
            bool rc_db_ex_mode = RCP5UpdaterTr.is_db_extension_enabled( db_conn, false );

            // The warning about an incompatible module is throttled through a static timestamp
            // shared by all instances: at most once per 30 minutes, and on the first call.
            if( rc_db_ex_mode && ( !rc_vbpr_module_compat ) )
            {
                bool set_lwarn_time = false;
                if( last_dbe_vpbr_compatible_warn_time == DateTime.MinValue )
                    set_lwarn_time = true;
                else if( DateTime.Now > last_dbe_vpbr_compatible_warn_time.AddMinutes( 30 ) )
                    set_lwarn_time = true;
                if( set_lwarn_time )
                {
                    last_dbe_vpbr_compatible_warn_time = DateTime.Now;
                    new REvent( ELogLevel.UA_LOG_WARN, ELogType.UA_LOGT_SYSTEM, "Обновите VPBRAgent до версии не менее 1.1.13!", "" ).log();
                }

            }

            NpgsqlDataReader q = null;

            for( int i = 0; i < in_rule_names.Count; i++ )
            {
                int tr_rule_id = -1;

                db_conn.do_exec_query_par( "SELECT \"id\" FROM tr_rules WHERE name = :param01 AND io_type=0 ", new string[]{ in_rule_names[i] }, out q, true, true );
                if( q.Read() )
                    tr_rule_id = ( int ) q["id"];
                q.Close();

                // The older query runs when the database extension is off or the module is
                // incompatible; only the newer path sets new_db_ex_mode.
                if( ( !rc_db_ex_mode ) || ( !rc_vbpr_module_compat ) ) // старый порядок
                {
                    if( tr_rule_id > -1 )
                    {
                        // Older layout: new messages with at least one receive, ordered by id.
                        db_conn.do_exec_query( "SELECT \"id\" FROM tr_msg_in WHERE tr_rule_id=" + tr_rule_id.ToString() + " AND is_new=true AND recv_count > 0 ORDER BY \"id\"", out q, true, true );
                        while( q.Read() )
                            res_list.Add( ( int ) q["id"] );
                        q.Close();
                    }
                }
                else if( tr_rule_id > -1 )
                {
                    new_db_ex_mode = true;
                    List< long > local_msg_ids = new List<long>();

                    // Newer layout: unread links for this rule, ordered by creation date.
                    db_conn.do_exec_query( "SELECT msg_in_id FROM s_tr_msg_in_rules WHERE tr_rule_id=" + tr_rule_id.ToString() + " AND is_new=true ORDER BY cr_date", out q, true, true );
                    while( q.Read() )
                        local_msg_ids.Add( ( int ) q["msg_in_id"] );
                    q.Close();

                    for( int k = 0; k < local_msg_ids.Count; k++ )
                    {
                        // Links whose message has not yet been received are dropped. The k-- keeps
                        // the loop on the element that shifts into the removed slot.
                        if( db_conn.do_scalar_query( "SELECT COUNT(*) FROM tr_msg_in WHERE \"id\"= " + local_msg_ids[k].ToString() + " AND recv_count = 0", true, true ) > 0 )
                        {
                            new REventTraceDisk( "get_new_recv_msg, проход по s_tr_msg_in_rules, recv_count = 0" );
                            local_msg_ids.RemoveAt( k-- );
                        }
                        else
                        {
                            // Duplicates are kept out of the result but are still recorded in the
                            // pair lists, so each link can be marked read separately.
                            if( !res_list.Contains( local_msg_ids[k] ) )
                                res_list.Add( local_msg_ids[k] );
                            procs_msg_ids.Add( local_msg_ids[k] );
                            procs_rules_ids.Add( tr_rule_id );
                        }
                    }
                }
            }

            return res_list;
        }

        /// <summary>
        /// Lower-cased short names of a message's files, without comment.txt and its signature, for
        /// the name check.
        /// </summary>
        protected List< string > get_file_names_list_by_in_msg_id( long _tr_id )
        {
            List< string > res_list = new List<string>();

            NpgsqlDataReader q = null;

            db_conn.do_exec_query( "SELECT name_short FROM tr_msg_in_files WHERE msg_id=" + _tr_id.ToString(), out q, true, true );
            while( q.Read() )
            {
                string cur_f_name_short = q["name_short"] as string;
                if( Path.GetFileName( cur_f_name_short ).ToLower() == "comment.txt" )
                    continue; // жуткая дрянь, новое представление с прямыми путями и коммент в обязательном порядке пляшет
                if( Path.GetFileName( cur_f_name_short ).ToLower() == "comment.txt.sig" )
                    continue;
                res_list.Add( cur_f_name_short.ToLower() );
            }
            q.Close();

            return res_list;
        }

        /// <summary>
        /// Full source paths of the same files, with the same two skips but the original case kept.
        /// </summary>
        protected List< string > get_files_pathes_by_in_msg_id( long _tr_id )
        {
            List< string > res_list = new List<string>();

            NpgsqlDataReader q = null;

            db_conn.do_exec_query( "SELECT name_full FROM tr_msg_in_files WHERE msg_id=" + _tr_id.ToString(), out q, true, true );
            while( q.Read() )
            {
                string cur_f_name_full = q["name_full"] as string;
                if( Path.GetFileName( cur_f_name_full ).ToLower() == "comment.txt" )
                    continue; // жуткая дрянь, новое представление с прямыми путями и коммент в обязательном порядке пляшет
                if( Path.GetFileName( cur_f_name_full ).ToLower() == "comment.txt.sig" )
                    continue;
                res_list.Add( cur_f_name_full );
            }
            q.Close();

            return res_list;
        }

        /// <summary>
        /// In the newer layout it clears is_new on every link row whose msg id matches, using the
        /// rule at the same index. In the older layout it clears the flag on the message itself.
        /// </summary>
        protected void update_msg_in_readed( long msg_id, List< long > db_ex_rules_list, List< long > db_ex_msg_ids, bool new_db_ex_mode )
        {
            // есть данные для обработки
            if( new_db_ex_mode )
            {
                if( ( db_ex_msg_ids.Count > 0 ) && ( db_ex_rules_list.Count > 0 ) )
                {
                    for( int i = 0; i < db_ex_msg_ids.Count; i++ )
                    {
                        if( db_ex_msg_ids[i] == msg_id )
                            db_conn.do_command_query( "UPDATE s_tr_msg_in_rules SET is_new = false WHERE tr_rule_id=" + db_ex_rules_list[i].ToString() +
                                " AND msg_in_id = " + msg_id.ToString(), true, true );
                    }
                }
            }
            else
                db_conn.do_command_query( "UPDATE tr_msg_in SET is_new=false WHERE \"id\"=" + msg_id.ToString(), true, true );
        }

        /// <summary>
        /// Returns true only when at least one .sig or .sign name and at least one .xml name both
        /// contain "ies". The out value always equals the result. For example, "a_ies.xml" and
        /// "a_ies.xml.sig" give true: for the second, the extension is ".sig" and the stem
        /// "a_ies.xml".
        /// </summary>
        public virtual bool check_short_file_names( List<string> names, out bool set_readed )
        {
            bool res = false;

            bool set_readed_local = false;

            for( int i = 0; i < names.Count; i++ )
            {
                string cname = names[ i ].ToLower();
                string ext = Path.GetExtension( cname );
                string fname = Path.GetFileNameWithoutExtension( cname );
                if( ( ext == ".sign" ) || ( ext == ".sig" ) )
                {
                    if( fname.Contains( "ies" ) )
                        res = true;
                }
                if( ( ext == ".xml" ) && ( fname.Contains("ies") ) )
                    set_readed_local = true;
            }

            set_readed = set_readed_local & res;

            return set_readed;
        }

        /// <summary>
        /// Identity hook, called only on a non-empty list.
        /// </summary>
        public virtual List<string> sort_list( List<string> files )
        {
            return files;
        }

        /// <summary>
        /// Prefixes the message id padded to eight digits: id 42 and "x.xml" give
        /// "_rc_p5_msg_in_00000042_x.xml".
        /// </summary>
        public virtual string adjust_fname_to_local_dir( long f_id, string short_f_name )
        {
            return @"_rc_p5_msg_in_" + f_id.ToString( "D8" ) + @"_" + short_f_name;
        }

        public virtual bool exclude_fname_from_enum( string full_f_name )
        {
            return false;
        }

        /// <summary>
        /// Always returns true; f_mas carries the result and is empty when the directory is missing
        /// or holds no matching file.
        /// </summary>
        public override bool enum_files_by_mask( out string[] f_mas, string mask, string[] exclude_files, bool inversion_flag )
        {
            was_called = true;

            string fdir = "";
            string fnamemask = "";
            file_utils.split_long_mask_for_short( mask, out fdir, out fnamemask );

            // The limit counts accepted messages, not files, and each accepted message uses one
            // slot even if its copies fail.
            int max_stored_unprocessed_f_num = 20; // максимальное число созданных файлов необработанных
            string[] f_mas_tmp = new string[]{};

            if( Directory.Exists( fdir ) )
            {
                List<long> db_ex_msg_ids;
                List<long> db_ex_rules_list;
                bool new_db_ex_mode;
                List<long> newMsgInIds = get_new_received_in_msg_ids( out db_ex_rules_list, out db_ex_msg_ids, out new_db_ex_mode );
                for( int i = 0; ( i < newMsgInIds.Count ) && ( max_stored_unprocessed_f_num > 0 ); i++ )
                {
                    List< string > cur_names_list = get_file_names_list_by_in_msg_id( newMsgInIds[ i ] );

                    bool set_readed = false;
                    if( check_short_file_names( cur_names_list, out set_readed ) )
                    {
                        // можно получить все пути сразу
                        List< string > cur_pathes = get_files_pathes_by_in_msg_id( newMsgInIds[ i ] );
                        int success_create_files_num = 0;
                        for( int k = 0; k < cur_pathes.Count; k++ )
                        {
                            string cur_f_name = Path.GetFileName( cur_pathes[ k ] );
                            string modified_f_name = adjust_fname_to_local_dir( newMsgInIds[ i ], cur_f_name );
                            string dest_f_name = Path.Combine( fdir, modified_f_name );
                            if( file_utils.safe_copy_file_warn( cur_pathes[k], dest_f_name, 10, true ) )
                                success_create_files_num++;
                        }
                        // A partly copied message stays unread, so the next call copies all of its
                        // files again.
                        if( success_create_files_num == cur_pathes.Count )
                            update_msg_in_readed( newMsgInIds[ i ], db_ex_rules_list, db_ex_msg_ids, new_db_ex_mode );
                        max_stored_unprocessed_f_num--;
                    }
                    else if( set_readed )
                        update_msg_in_readed( newMsgInIds[ i ], db_ex_rules_list, db_ex_msg_ids, new_db_ex_mode );
                }
                // The listing covers the whole top directory, so files left from earlier calls are
                // returned again.
                f_mas_tmp = Directory.GetFiles( fdir, fnamemask, SearchOption.TopDirectoryOnly );
            }

            if( f_mas_tmp.Length == 0 )
            {
                f_mas = new string[]{};
                return true;
            }

            Array.Sort<string>( f_mas_tmp );

            List< string > f_list_sorted = new List<string>();
            List< string > arch_list = new List<string>();

            for( int i = 0; i < f_mas_tmp.Length; i++ )
            {
                // A true value here means the file is skipped.
                bool is_admitted = false;
                if( exclude_files != null )
                {
                    for( int k = 0; k < exclude_files.Length; k++ )
                    {
                        if( exclude_files[ k ] == f_mas_tmp[ i ] )
                            is_admitted = true;
                    }
                }
                if( exclude_fname_from_enum( f_mas_tmp[ i ] ) )
                    is_admitted = true;

                // Files that cannot be locked within six tries, and empty files, are skipped for
                // this call only.
                if( ( !is_admitted ) && file_utils.try_block_file( f_mas_tmp[ i ], 6 ) )
                {
                    if( ( file_utils.get_file_size( f_mas_tmp[ i ], true, true ) != 0 ) )
                    {
                        if( ( Path.GetExtension( f_mas_tmp[ i ] ).ToLower() == ".sig" ) || ( Path.GetExtension( f_mas_tmp[ i ] ).ToLower() == ".sign" ) )
                            arch_list.Add( f_mas_tmp[ i ] );
                        else
                            f_list_sorted.Add( f_mas_tmp[ i ] );
                    }
                }
            }

            // Signature files go after all other files, each group in sorted order, before the
            // sort_list hook runs.
            for( int i = 0; i < arch_list.Count; i++ )
                f_list_sorted.Add( arch_list[ i ] );

            bool res = true;
            if( f_list_sorted.Count > 0 )
                f_list_sorted = sort_list( f_list_sorted );

            f_mas = f_list_sorted.ToArray();

            return res;
        }

        /// <summary>
        /// Static, so the 30-minute throttle holds across all enumerator instances.
        /// </summary>
        protected static DateTime last_dbe_vpbr_compatible_warn_time = DateTime.MinValue;
    }
}
