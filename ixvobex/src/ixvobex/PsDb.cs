/*
 * Wraps a single PostgreSQL connection opened through Npgsql and gives the rest of the program
 * helpers for connecting, querying, sequences, transactions and large objects, plus static checks
 * that verify and migrate the schema version stored in rfindexes. connect or connect_no_vs opens
 * the connection into p_connect, sets now_connected and keeps a copy of the configuration in
 * db_config. The query and sequence helpers then run on p_connect, and they return early or throw
 * when now_connected is false. Most query helpers share one recovery path: when check_exc_timeout
 * reports a broken connection, they reopen p_connect from db_config and run the call once more.
 * Other failures usually disconnect and rethrow as RexDbQueryException, so callers must connect
 * again afterwards. check_connection and check_connection_srv use their own short-lived connection
 * and leave instance state alone.
 */
using System;
using System.IO;
using NpgsqlTypes;

using Npgsql;


using System.Threading;


//Пространства имен программы
namespace ixvobex
{
    /// <summary>
    /// Holds at most one open connection at a time. Only connect, connect_no_vs and disconnect
    /// change now_connected. The retry paths replace p_connect in place and leave now_connected as
    /// it is, so a reconnect is invisible to callers except through the new connection object.
    /// </summary>
    public class PsDb
    {
        

        /// <summary>
        /// The object starts disconnected with db_conn_state at 1, so after the first successful
        /// connect get_conn_state_index returns 2. db_config stays null until a connect succeeds,
        /// which is why the retry loops check it before reopening.
        /// </summary>
        public PsDb()
        {
            //Главные подключения
            now_connected=false;
			db_conn_state=1;
            db_config = null;
            p_connect=null;

           

        }//PsDb



        /// <summary>
        /// Подключится и не создавать запись о состоянии подключения
        /// </summary>
        /// <param name="_db_conf"></param>
        /// <param name="err_msg"></param>
        /// <returns></returns>
        public bool connect_no_vs(RPsDbConfig _db_conf, out string err_msg)
        {
            // Opens the connection the same way connect does but skips the rfindexes version
            // checks, so it can reach a database whose schema is missing or outdated. A connection
            // failure is reported through err_msg and a false return rather than an exception.
            err_msg = "";
            // Any earlier connection is closed first. A failed call therefore leaves the object
            // disconnected, even if it was connected before the call.
            disconnect();

            NpgsqlConnection lp_connect = null;
            // A null or invalid configuration returns false before any network work is done.
            if (_db_conf == null || !_db_conf.is_valid())
            {
                err_msg = "конфигурация неправильная!";
                return false;
            }
            bool res = false;
            string conn_str = _db_conf.get_connection_string(false);
            
            try
            {
                // lp_connect reaches p_connect only in the finally block after Open has succeeded,
                // so this method never stores a connection that failed to open.
                lp_connect = new NpgsqlConnection(conn_str);
                lp_connect.Open();
                res = true;
                now_connected = true;
            }
            catch (Npgsql.NpgsqlException pe1)
            {
                // get_err_string_by_npgsql_exc may return an empty result. In that case err_msg
                // holds only the exception message; otherwise the two are joined, so a code text X
                // and a message Y give "X, Y".
                string npgsql_err_str = sql_utils.get_err_string_by_npgsql_exc(pe1);
                if (npgsql_err_str != "")
                {
                    err_msg = npgsql_err_str + ", " + pe1.Message;
                }
                else
                {
                    err_msg = pe1.Message;
                }
                RexDbException lrdbe = new RexDbException(false, "Ошибка подключения к базе данных [" + npgsql_err_str + "] (" + _db_conf.get_short_str() + ")",

			                                                    "База данных - '" + _db_conf.get_trace_str() + "'\r\n"
					                                            + "Текст исключения - '" + pe1.Message + "'");
                res = false;

            }
            catch (Exception pe1)
            {
                err_msg = pe1.Message;
                RexDbException lrdbe = new RexDbException(false, "Ошибка подключения к базе данных (" + _db_conf.get_short_str() + ")",

                                                                    "База данных - '" + _db_conf.get_trace_str() + "'\r\n"
                                                                    + "Текст исключения - '" + pe1.Message + "'");
                res = false;
            }
            finally
            {
                // On failure the local connection is closed here. On success it becomes p_connect.
                // now_connected was already set inside the try right after Open, so the flag and
                // the field agree once finally has run.
                if (!res)
                {
                    if (lp_connect != null)
                    {
                        lp_connect.Close();
                    }
                }
                else
                {
                    p_connect = lp_connect;
                }
            }
            
            if (res)
            {
                // Each successful connect raises this counter by one. Code that compares
                // get_conn_state_index values taken at different times can tell that a fresh
                // connection was made in between.
                db_conn_state++;

                // Stores a new RPsDbConfig built from the argument. The reconnect loops in the
                // query helpers rebuild their connection string from it, and create_empty_db and
                // create_new_db take the user and database names from it.
                db_config = new RPsDbConfig(_db_conf);

                // primary_state is set to the fixed value 10 here. is_connected compares its
                // argument against this field, so after this kind of connect only a reference_hash
                // of 10 matches.
                primary_state = 10;

                NpgsqlDataReader stc = null;
                // Goes through do_exec_query, which needs now_connected already set to true. The
                // reader must be closed before any other command runs on the same connection.
                do_exec_query("SHOW STANDARD_CONFORMING_STRINGS", out stc, true);
                while (stc.Read())
                {
                    string default_type = (string)stc[0];
                }
                stc.Close();
            }

            return res;
        }//connect_no_vs

        /// <summary>
        /// Создать пустую базу данныха
        /// </summary>
        /// <returns></returns>
        public bool create_empty_db(string db_name, out string err_msg)
        {
            bool lres = false;
            err_msg = "";
            
            // Needs an open connection from connect or connect_no_vs. The owner name comes from
            // db_config, which only those calls set.
            if (!now_connected)
            {
                err_msg = "Не подключено в хосту в данный момент!";
                lres = false;
                return lres;
            }

            // The names are sent as quoted identifiers, so embedded double quotes are doubled: a
            // name a"b becomes "a""b" in the SQL. Quoting also keeps letter case, so MyDb and mydb
            // are two different databases.
            string safe_db_name = (db_name ?? "").Replace("\"", "\"\"");
            string safe_user_name = (db_config.user_str ?? "").Replace("\"", "\"\"");
            
            // CONNECTION LIMIT -1 places no limit on connections to the new database. The encoding
            // is always UTF8, whatever the server's default is.
            string q1 = " CREATE DATABASE \"" + safe_db_name + "\"" +
                                                    " WITH OWNER = \"" + safe_user_name + "\" " +
                                                    " ENCODING = 'UTF8' "+
                                                    " CONNECTION LIMIT = -1 ";
                        
            try
            {
                // reset_if_fail is false, so a failed CREATE DATABASE keeps the current connection
                // open and only fills err_msg. PostgreSQL refuses CREATE DATABASE inside a
                // transaction block, so this call must not be wrapped in BEGIN.
                do_command_query(q1, false);
                lres = true;
            }
            catch (RexBaseException pe1)
            {
                err_msg = pe1.get_long_message();
                lres = false;
            }
            

            return lres;
        }//create_empty_db

        /// <summary>
        /// Удалить пустую базу данных с именем 
        /// </summary>
        public void delete_empty_db(string db_name)
        {
            // Does nothing when not connected; the caller gets no signal in that case.
            if (!now_connected)
            {
                return;
            }
            string safe_db_name = (db_name ?? "").Replace("\"", "\"\"");
            // IF EXISTS lets the drop of a missing database finish without an error. The name is
            // quoted the same way as in create_empty_db, so the case must match the name used at
            // creation.
            string q1 = " DROP DATABASE  IF EXISTS \"" + safe_db_name + "\" " ;

            try
            {
                // reset_if_fail is false so the connection survives a failed drop. Only
                // RexBaseException is caught here, and its details are discarded.
                do_command_query(q1, false);
            }
            catch (RexBaseException pe1)
            {

            }
        }//delete_empty_db

        //Создать новую базу данных на текущем подключении с выдачей информации об ошибках. Подключение разрывается.
        public bool create_new_db(out string err_msg, bool update_index_table, bool create_index_table)
        {
            // Fills the database the current connection points at. It reads the creation script
            // from the program directory, creates or updates the rfindexes row, runs the script,
            // primes the sequences and seeds s_options, all between BEGIN and COMMIT. A
            // RexBaseException or SystemException becomes false plus err_msg.
            err_msg = "";
            bool lres = false;

            try
            {
                //Прочитать файл-скрипт
                string q1 = System.IO.File.ReadAllText(TrGlobal.StrExeDir + "\\pg_svk_create.scr");

                //Подставить в дилоги значения пользователя и базы данных
                string db_name = db_config.get_db_str();
                // db_config must have been set by an earlier connect. Its database and user names
                // replace the @db_name@ and @usr_name@ placeholders in the script text before it
                // runs.
                string usr_name = db_config.get_user_str();
                q1 = q1.Replace("@usr_name@", usr_name);
                q1 = q1.Replace("@db_name@", db_name);

                //Begin transaction
                do_command_query("BEGIN");
                // create_index_table builds rfindexes from scratch and inserts a row holding both
                // version numbers. Otherwise update_index_table adds the two newest columns to an
                // existing table. With both false, the existing rfindexes table and row are left
                // as they are.
                if (create_index_table)
                {
                    // The table has no key. The version readers in this class take only the first
                    // row returned, so the single row inserted below is the one they see.
                    string q2 = " CREATE TABLE rfindexes (msg_max_index integer "+
                                
                                ",db_state_index integer "+
                                ",folder_list_state_index integer "+
                                ",addr_book_max_index integer "+
                                ",rules_list_max_index integer "+
                                ",crea_rules_processed integer" +  //В ret_type rule_state_f_flags_t
                                ",inp_rules_processed integer " + //В ret_type rule_state_f_flags_t
                                ",out_rules_processed integer "+//В ret_type rule_state_f_flags_t

                                ",folders_list_max_index integer " +
                                ",db_version integer " +
                                ",unread_state_index integer " +
                                ",acc_list_max_index integer "+
                                ",doc_max_index integer " +
                                ",tlg_index integer " +
                                ",abook_state_index integer "+
                                ",msg_rep_max_index_in integer " +
                                ",msg_rep_max_index_out integer "+
                                ",addr_cache_index integer " +
                                ",tlg_last_date timestamp without time zone" +
                                ",is_archive boolean NOT NULL DEFAULT false"+
                                ",arch_notes character varying"+
                                ",db_version_svk integer"+
                                ",rf_global_counter2_date character varying"+
                            ") WITH ( OIDS=FALSE ); ";
				    

				    q2 = q2.Replace("@usr_name@", usr_name);
				    q2 = q2.Replace("@db_name@", db_name);
				    // The new index row records both the base version and the module version. It
				    // must match TrGlobal.VersionRexFlyDbNumber and TrGlobal.VersionSvkDbNumber, or
				    // connect and check_connection reject the database.
				    q2 = q2 + " INSERT INTO rfindexes(db_version, db_version_svk) VALUES(" + TrGlobal.VersionRexFlyDbNumber.ToString() + "," + TrGlobal.VersionSvkDbNumber + ")";
                    // The CREATE TABLE and the INSERT go as one command text, both inside the
                    // transaction opened by BEGIN above.
                    do_command_query(q2);
                }
                else
                {
                    if (update_index_table)
                    {
                        // These ALTERs fail if the columns already exist. The failure aborts the
                        // transaction, and do_command_query then disconnects, because
                        // reset_if_fail defaults to true; the method returns false with err_msg
                        // set.
                        do_command_query("ALTER TABLE rfindexes ADD COLUMN db_version_svk integer");
                        do_command_query("ALTER TABLE rfindexes ADD COLUMN rf_global_counter2_date character varying");
                        // Only db_version_svk is set here; db_version keeps the value the table
                        // already holds.
                        do_command_query("UPDATE rfindexes SET db_version_svk = " + TrGlobal.VersionSvkDbNumber);

                        
                    }
                }
                

                // The script runs after rfindexes exists and inside the same transaction. Nothing
                // from BEGIN onward is committed if any step up to COMMIT throws.
                do_command_query(q1);

                // Every sequence named here must be created by the script, or the call throws.
                // Each one is read and then advanced once with nextval. For a fresh sequence with
                // START 1, the nextval here takes 1, so the first get_seq_and_incr by the
                // application returns 2.
                get_seq_val("files_state_seq");
                get_seq_and_incr("files_state_seq");

                get_seq_val("s_events_evt_id_seq");
                get_seq_and_incr("s_events_evt_id_seq");

                get_seq_val("s_files_file_id_seq");
                get_seq_and_incr("s_files_file_id_seq");

                get_seq_val("s_forms_state_seq");
                get_seq_and_incr("s_forms_state_seq");

                get_seq_val("s_global_counter1");
                get_seq_and_incr("s_global_counter1");

                get_seq_val("s_global_counter2");
                get_seq_and_incr("s_global_counter2");

                get_seq_val("s_in_rules_state_seq");
                get_seq_and_incr("s_in_rules_state_seq");

                get_seq_val("s_out_rules_state_seq");
                get_seq_and_incr("s_out_rules_state_seq");

                get_seq_val("s_rules_rule_id_seq");
                get_seq_and_incr("s_rules_rule_id_seq");

                get_seq_val("s_tags_tag_id_seq");
                get_seq_and_incr("s_tags_tag_id_seq");

                get_seq_val("s_wconfs_wconf_id_seq");
                get_seq_and_incr("s_wconfs_wconf_id_seq");

                get_seq_val("s_wcontacts_state_seq");
                get_seq_and_incr("s_wcontacts_state_seq");

                get_seq_val("s_wcontacts_wcontact_id_seq");
                get_seq_and_incr("s_wcontacts_wcontact_id_seq");


                //Уведомления
                get_seq_val("s_notifications_id_seq");
                get_seq_and_incr("s_notifications_id_seq");

                get_seq_val("s_notifications_state_seq");
                get_seq_and_incr("s_notifications_state_seq");

                // Seeds s_options with the same five opt_id values that the version-13 migration
                // in check_connection inserts. The other columns take whatever defaults the script
                // declares.
                do_command_query("INSERT INTO s_options(opt_id) VALUES (1)");
                do_command_query("INSERT INTO s_options(opt_id) VALUES (50)");
                do_command_query("INSERT INTO s_options(opt_id) VALUES (3)");
                do_command_query("INSERT INTO s_options(opt_id) VALUES (4)");
                do_command_query("INSERT INTO s_options(opt_id) VALUES (2)");
                // COMMIT makes the whole setup visible at once. lres becomes true only after it
                // succeeds.
                do_command_query("COMMIT");


                lres = true;
            }
            catch (RexBaseException pe1)
            {
                //Error
                lres = false;
                err_msg = pe1.get_long_message();
            }
            catch (System.SystemException pe1)
            {
                //Error
                lres = false;
                err_msg = pe1.Message;
            }

            return lres;
        }//create_new_db
        
        /// <summary>
        /// Opens the main connection and accepts it only when rfindexes holds exactly
        /// TrGlobal.VersionRexFlyDbNumber and TrGlobal.VersionSvkDbNumber. Unlike connect_no_vs,
        /// every failure, including a version mismatch, is thrown as RexDbException carrying
        /// reset_if_fail. global_state becomes primary_state, which is_connected later compares
        /// against.
        /// </summary>
        public bool connect(RPsDbConfig _db_conf, bool reset_if_fail, ulong global_state)
        {
            // Closing first means that a failed open or a failed version check leaves the object
            // disconnected.
            disconnect();

            // Both versions start at -1. An empty rfindexes table, or a skipped second query,
            // leaves -1 to compare against the required numbers.
            int num_version_main=-1;
			int num_version=-1;
            
			NpgsqlConnection lp_connect = null;
            if (_db_conf == null || !_db_conf.is_valid())
            {
                RexDbException lrdbe = new RexDbException(reset_if_fail, "Попытка подключится по неправильной/не заданной конфигурации БД",
                                                                    "Попытка подключится по неправильной/не заданной конфигурации БД -" + _db_conf.get_trace_str());
                throw lrdbe;
            }
            bool res = false;
            bool do_msg_oudated=false;
			string conn_str = _db_conf.get_connection_string(false);
			
			try
			{
				lp_connect = new NpgsqlConnection( conn_str );
				lp_connect.Open();

                // statement_timeout is measured in milliseconds, so the server cancels any
                // statement on this session that runs longer than 90 seconds. This is separate
                // from the 40-second client-side use_db_command_timeout. Connections reopened by
                // the retry loops do not run this SET.
                NpgsqlCommand comm1 = new NpgsqlCommand("SET statement_timeout = 90000", lp_connect);
                comm1.ExecuteNonQuery();

				//Проверить версию БД
                NpgsqlCommand comm = new NpgsqlCommand("SELECT db_version FROM rfindexes ", lp_connect);
                comm.CommandTimeout = use_db_command_timeout;
                NpgsqlDataReader dr = comm.ExecuteReader(System.Data.CommandBehavior.Default);
				if(dr.Read())
				{
					num_version=(int)dr["db_version"];
				}
				dr.Close();

                // The module version is read only when the base version is at least the required
                // one; otherwise num_version_main stays -1.
                if (num_version >= TrGlobal.VersionRexFlyDbNumber)
                {
				    //Проверить версию СВК
                    comm = new NpgsqlCommand("SELECT db_version_svk FROM rfindexes ", lp_connect);
                    comm.CommandTimeout = use_db_command_timeout;
                    dr = comm.ExecuteReader(System.Data.CommandBehavior.Default);
				    if(dr.Read())
				    {
					    num_version_main=(int)dr["db_version_svk"];
				    }
				    dr.Close();
                }
				
				// Both numbers must match exactly, so a database at a newer version is rejected
				// just like an older one.
				if(num_version==TrGlobal.VersionRexFlyDbNumber && num_version_main==TrGlobal.VersionSvkDbNumber)
				{

					new REventTraceDisk("Успешное подключение к - "+_db_conf.get_short_str());

					//Продолжить 
					res=true;
					now_connected=true;
				}
				else
				{
					// The mismatch is only flagged here. The exception is thrown later, after
					// finally has closed lp_connect, and its message reports both versions that
					// were read.
					do_msg_oudated=true;
				}
			}
			catch(Npgsql.NpgsqlException pe1)
			{
				// Npgsql errors are wrapped with the text from get_err_string_by_npgsql_exc shown
				// in brackets. The finally block still runs and closes lp_connect before the
				// exception leaves the method.
				string npgsql_err_str = sql_utils.get_err_string_by_npgsql_exc(pe1);

				RexDbException lrdbe = new RexDbException(reset_if_fail, "Ошибка подключения к базе данных [" + npgsql_err_str + "] (" + _db_conf.get_short_str() + ")",
                                                                    "Ошибка подключения к базе данных -" + npgsql_err_str  +"\r\n"
					                                                + "База данных - '" + _db_conf.get_trace_str() + "'\r\n"
					                                            + "Текст исключения - '" + pe1.Message + "'");
                throw lrdbe;
			}
            catch (Exception pe1)
            {
                // Any other exception, including a failed cast of a version column, is wrapped the
                // same way but without the bracketed error text.
                RexDbException lrdbe = new RexDbException(reset_if_fail, "Ошибка подключения к базе данных (" + _db_conf.get_short_str() + ")",
                                                                    "База данных - '" + _db_conf.get_trace_str() + "'\r\n"
                                                                    + "Текст исключения - '" + pe1.Message + "'");
                throw lrdbe;
            }
			finally
			{
				// res is true only when both versions matched. In every other case the local
				// connection is closed here and p_connect keeps its null value from disconnect.
				if(!res)
				{
					if (lp_connect != null)
					{
						lp_connect.Close();
					}
				}
				else
				{
					p_connect = lp_connect;
				}
			}
			
			if(res)
			{
                // Each successful connect raises db_conn_state by one. On a new object, two
                // successful connects make get_conn_state_index return 3.
                db_conn_state++;
				
				//Установить параметры подключения к базе
				db_config=new RPsDbConfig(_db_conf);

				//Установим главное и подключение и номер состояния базы данных
				primary_state=global_state;

                // Reads standard_conforming_strings and forces it on for this session if the
                // server reports any other value. With it on, backslashes in ordinary string
                // literals are plain characters. That matches the single-quote doubling this class
                // uses when it builds literals.
                NpgsqlDataReader stc = null;
                do_exec_query("SHOW STANDARD_CONFORMING_STRINGS", out stc, true);
                string sv = "";
                while (stc.Read())
                {
                    sv = (string)stc[0];
                }
                stc.Close();
                // The comparison goes through ToUpper, so "on" in any case counts as on; any other
                // value triggers the SET.
                if (sv.ToUpper() != "ON")
                {
                    // reset_if_fail is false, so the new connection stays open if the SET fails,
                    // although the error is still thrown.
                    do_command_query("SET STANDARD_CONFORMING_STRINGS To 'true'", false, false);
                }
			}
			
			
						
            // A version mismatch is thrown only here, after the connection has been closed and
            // now_connected left false.
            if (do_msg_oudated)
            {
                RexDbException lrdbe = new RexDbException(reset_if_fail, "Ошибка подключения к Базе Данных из-за несовместимости версий.", "Ошибка подключения к Базе Данных(" + _db_conf.get_short_str() + ") из-за несовместимости версий." +
                                                                            "\r\n" + "Версия БД RexFly - " + num_version.ToString() + ", (требуется не менее " + TrGlobal.VersionRexFlyDbNumber.ToString() + ")" +
                                                                            "\r\n" + "Версия БД модуля - " + num_version_main + ", (требуется не менее " + TrGlobal.VersionSvkDbNumber + ")");
                throw lrdbe;
            }

			return res;
			
		}//connect
		
        

        /// <summary>
        /// A static check that opens a throw-away connection, compares the stored versions with the
        /// required ones and logs the outcome instead of throwing. It returns true only when the
        /// module version matches exactly. Unlike connect, a base version above the required one is
        /// accepted. In the service build it hands over to check_connection_srv. Otherwise it can
        /// migrate module versions below 13 up to 13.
        /// </summary>
        public static bool check_connection(RPsDbConfig _db_conf, bool write_information, out bool logical_error)
        {
            if (TrGlobal.app_type == RCollProgType.RC_TYPE_SC_SERVICE)
            {
                return check_connection_srv(_db_conf, write_information, out logical_error);
            }
            
            // logical_error starts false, so a false result with logical_error false means the
            // configuration was invalid or the server could not be opened or queried.
            logical_error=false;

            int num_version_main=-1;
			int num_version=-1;

            // With write_information false, an invalid configuration returns false without any log
            // entry.
            if (_db_conf == null || !_db_conf.is_valid())
            {
                if (write_information)
                {
                    string lserr = "Попытка подключения по неправильным и/или не заполненным параметрам базы данных!";
                    REvent wr = new REvent(ELogLevel.UA_LOG_WARN, ELogType.UA_LOGT_USER, lserr, "");
                    wr.log();
                }
                return false;
            }
            bool ret_val = false;
            string conn_str = _db_conf.get_connection_string(true);

            NpgsqlConnection conn = null;
			try
			{
				conn = new NpgsqlConnection(conn_str);
				conn.Open();

				//Проверить версию БД
                NpgsqlCommand comm = new NpgsqlCommand("SELECT db_version FROM rfindexes ", conn);
                comm.CommandTimeout = use_db_command_timeout;
                NpgsqlDataReader dr = comm.ExecuteReader(System.Data.CommandBehavior.Default);
				if(dr.Read())
				{
                    num_version = (int)dr["db_version"];
				}
				dr.Close();

                // Reached only after the first version query has succeeded. From here on
                // logical_error is true, even when the method ends up returning true. A caller
                // that sees false together with logical_error true knows the server answered but
                // the schema did not fit.
                logical_error = true;

                if (num_version >= TrGlobal.VersionRexFlyDbNumber)
                {
				    //Проверить версию СВК
                    comm = new NpgsqlCommand("SELECT db_version_svk FROM rfindexes ", conn);
                    comm.CommandTimeout = use_db_command_timeout;
                    dr = comm.ExecuteReader(System.Data.CommandBehavior.Default);
				    if(dr.Read())
				    {
                        num_version_main = (int)dr["db_version_svk"];
				    }
				    dr.Close();

				    // Exact equality is required for the module version, as in connect.
				    if(num_version_main==TrGlobal.VersionSvkDbNumber)
				    {
					    //Продолжить 
					    new REventTraceDisk("Подключение к базе данных ("+_db_conf.get_short_str()+") - успешное!");
					    ret_val=true;
				    }
				    else
				    {
					    //Error log
					    if(num_version_main>TrGlobal.VersionSvkDbNumber)
					    {
                            REvent lr = new REvent(ELogLevel.UA_LOG_WARN, ELogType.UA_LOGT_USER, "Версия базы данных дополнения (" + _db_conf.get_short_str() + ")  более свежая чем текущая.",
							                                         "Версия базы данных дополнения (" + _db_conf.get_short_str() + ")  более свежая чем текущая.\r\n"
							                                          + "База данных - '" + _db_conf.get_trace_str() + "'\r\n"
                                                                      + "Требуемая версия модуля - '" + TrGlobal.VersionSvkDbNumber.ToString() + "'\r\n"
							                                          + "Текущая версия модуля - '" + num_version_main.ToString() + "'");
                            // With write_information false, the event is still logged but its
                            // database logging is turned off.
                            if (!write_information)
                            {
                                lr.disable_db_logging();
                            }
                            lr.log();
					    }
					    else if(num_version_main<=13)
					    {
						    if(num_version_main<13)
						    {
							    //обновление базы
							    new NpgsqlCommand("BEGIN",conn).ExecuteNonQuery();
								
							    //Миграционные скрипты
							    if(num_version_main<2)
							    {
                                    // ADD COLUMN with NOT NULL DEFAULT 0 fills every existing row
                                    // with 0, so the constraint already holds for old events.
                                    new NpgsqlCommand("ALTER TABLE s_events ADD COLUMN flags integer NOT NULL DEFAULT 0", conn).ExecuteNonQuery();
                                    // The composite primary key allows one row per file short_name
                                    // per event; a duplicate pair is rejected.
                                    new NpgsqlCommand("CREATE TABLE s_events_files(" +
												
												    "evt_id bigint NOT NULL," +
												    "short_name character varying NOT NULL,"+
                                                    "full_input_name character varying,"+
												    "CONSTRAINT s_events_files_pkey PRIMARY KEY (evt_id, short_name))"
                                        , conn).ExecuteNonQuery();
							    }
							    if(num_version_main<3)
							    {
                                    // The new column is nullable, so existing rows get NULL.
                                    new NpgsqlCommand("ALTER TABLE s_events_files ADD COLUMN rule_context character varying", conn).ExecuteNonQuery();
							    }
							    if(num_version_main<4)
							    {
                                    // not_id is the only key. The sequences created below are used
                                    // for new notification ids and states.
                                    new NpgsqlCommand(" CREATE TABLE s_notifications" +
												        " ("+
													        "not_id integer NOT NULL,"+
													        " not_type integer NOT NULL,"+
													        " not_name character varying NOT NULL,"+
													        " not_data character varying NOT NULL,"+
													        " is_active boolean NOT NULL,"+
													        " CONSTRAINT s_notifications_pkey PRIMARY KEY (not_id)"+
													        " )"+
												        " WITH ("+
			                                                "  OIDS=FALSE"+
												        " )",conn).ExecuteNonQuery();
                                    // Both foreign keys cascade, so deleting a notification or a
                                    // tag removes its link rows, and a changed key is carried into
                                    // them.
                                    new NpgsqlCommand("CREATE TABLE s_notifications_tags" +
												        " ("+
													        "not_id integer NOT NULL,"+
													        " tag_id integer NOT NULL,"+
													        " CONSTRAINT s_notifications_tags_pkey PRIMARY KEY (not_id, tag_id),"+
													        " CONSTRAINT s_notifications_tags_not_id_fkey FOREIGN KEY (not_id)"+
														        " REFERENCES s_notifications (not_id) MATCH SIMPLE"+
														        " ON UPDATE CASCADE ON DELETE CASCADE,"+
													        " CONSTRAINT s_notifications_tags_tag_id_fkey FOREIGN KEY (tag_id)"+
														        " REFERENCES s_tags (tag_id) MATCH SIMPLE"+
														        " ON UPDATE CASCADE ON DELETE CASCADE"+
													        ")"+
													        " WITH ("+ 
			                                                " OIDS=FALSE" +
													        " )",conn).ExecuteNonQuery();
												    
                                    // MAXVALUE is the bigint maximum and CACHE 1 hands out one
                                    // value at a time, so each nextval reaches the server.
                                    new NpgsqlCommand(" CREATE SEQUENCE s_notifications_id_seq"+
			                                        " INCREMENT 1"+
			                                        " MINVALUE 1"+
			                                        " MAXVALUE 9223372036854775807"+
			                                        " START 1"+
			                                        " CACHE 1",conn).ExecuteNonQuery();
                                    new NpgsqlCommand(" CREATE SEQUENCE s_notifications_state_seq"+
			                                        " INCREMENT 1"+
			                                        " MINVALUE 1"+
			                                        " MAXVALUE 9223372036854775807"+
			                                        " START 1"+
			                                        " CACHE 1",conn).ExecuteNonQuery();


								    // The new sequences are read and advanced once through the
								    // static helpers, the same priming that create_new_db does for
								    // a fresh database.
								    get_seq_val_s("s_notifications_id_seq",conn);
								    get_seq_and_incr_s("s_notifications_id_seq",conn);
								    get_seq_val_s("s_notifications_state_seq",conn);
								    get_seq_and_incr_s("s_notifications_state_seq",conn);
												
                                    // One XML value per bigint id; the caller must provide the id,
                                    // because the column has no default.
                                    new NpgsqlCommand("CREATE TABLE s_note_values"+
												        "("+
												        "id bigint NOT NULL,"+
												        "xml_val character varying NOT NULL,"+
												        "CONSTRAINT s_note_values_pkey PRIMARY KEY (id)"+
												        " )"+
												        "WITH ("+ 
			                                            " OIDS=FALSE" +
												        " )",conn).ExecuteNonQuery();
							    }
							    if(num_version_main<5)
							    {
                                    // Adds the same rfindexes column that create_new_db adds when
                                    // it updates an existing index table, together with the second
                                    // global counter sequence.
                                    new NpgsqlCommand("ALTER TABLE rfindexes ADD COLUMN rf_global_counter2_date character varying",conn).ExecuteNonQuery();
                                    new NpgsqlCommand(" CREATE SEQUENCE s_global_counter2 INCREMENT 1 MINVALUE 1 MAXVALUE 9223372036854775807 START 1 CACHE 1",conn).ExecuteNonQuery();
								    get_seq_val_s("s_global_counter2",conn);
								    get_seq_and_incr_s("s_global_counter2",conn);
							    }
                                if (num_version_main < 6)
                                {
                                    // The new columns are nullable, so existing rows stay valid
                                    // with NULL values.
                                    new NpgsqlCommand("ALTER TABLE s_tr_files ADD COLUMN file_guid character varying", conn).ExecuteNonQuery();
                                    new NpgsqlCommand("ALTER TABLE s_tr_files ADD COLUMN tk_req character varying", conn).ExecuteNonQuery();

                                    //Миграционные скрипты
                                    new NpgsqlCommand("ALTER TABLE s_files ADD COLUMN file_guid character varying", conn).ExecuteNonQuery();
                                }
                                if (num_version_main < 7)
                                {
                                    new NpgsqlCommand("ALTER TABLE s_tags ADD COLUMN add_info character varying", conn).ExecuteNonQuery();
                                }
                                if (num_version_main < 8)
                                {
                                    // The key (rule_id, c_id) allows one stored value per rule and
                                    // c_id.
                                    new NpgsqlCommand("CREATE TABLE s_rules_indexes(" +

                                                    " rule_id bigint NOT NULL," +
                                                    " c_id integer NOT NULL," +
                                                    " val character varying," +
                                                    " CONSTRAINT s_rules_indexes_pkey PRIMARY KEY (rule_id, c_id)" +
                                                    " ) WITH ( OIDS=FALSE )"
                                    , conn).ExecuteNonQuery();
                                }
                                if (num_version_main < 10)
                                {
                                    //Идентификатор типа СКЗИ в конфигурации отображения
                                    new NpgsqlCommand("ALTER TABLE s_wconfs ADD COLUMN skzi_type integer NOT NULL DEFAULT 0", conn).ExecuteNonQuery();
                                }
                                if (num_version_main < 11)
                                {
                                    //Таблица отображения сообщений с большим количеством файлов атачментов
                                    new NpgsqlCommand("CREATE TABLE s_files_atts(" +
                                                    "ord_num smallint NOT NULL," +
                                                    "file_id integer NOT NULL," +
                                                    "full_path character varying NOT NULL," +
                                                    "file_data oid NOT NULL," +
                                                    "CONSTRAINT s_files_atts_pkey PRIMARY KEY(ord_num, file_id), " +
                                                    "CONSTRAINT fk_s_files_atts FOREIGN KEY(file_id) REFERENCES s_files(file_id) " +
                                                    "MATCH SIMPLE ON UPDATE CASCADE ON DELETE CASCADE " +
                                                    ")" +
                                                    " WITH(" +
                                                    " OIDS = FALSE " +
                                                    ")"
                                   , conn).ExecuteNonQuery();
                                }
                                if (num_version_main < 12)
                                {
                                    // The new column is nullable, so existing tags get NULL.
                                    new NpgsqlCommand("ALTER TABLE s_tags ADD COLUMN cal_info character varying", conn).ExecuteNonQuery();
                                }
                                if (num_version_main < 13)
                                {
						            //13 Перестроение статистики в уведомлениях
                                    new NpgsqlCommand("ALTER TABLE public.s_files ADD COLUMN per_id integer", conn).ExecuteNonQuery();

                                    // At version 12 the table is dropped first, so the CREATE
                                    // below does not collide with it. At lower versions the drop
                                    // is skipped.
                                    if (num_version_main == 12)
                                    {
                                        new NpgsqlCommand("DROP TABLE s_noty_before_stat", conn).ExecuteNonQuery();
                                    }

                                    // The key (not_id, tag_id, per_id, otch_dt) allows one counter
                                    // row per notification, tag, per_id and date. Both foreign
                                    // keys cascade, so the rows disappear with their notification
                                    // or tag.
                                    new NpgsqlCommand("CREATE TABLE s_noty_before_stat("+
					                                    "not_id integer NOT NULL,"+
					                                    "tag_id integer NOT NULL,"+
                                                        "per_id integer NOT NULL,"+
					                                    "otch_dt date NOT NULL,"+
					                                    "succ_cnt smallint NOT NULL,"+
					                                    "bad_cnt smallint NOT NULL,"+
					                                    "CONSTRAINT s_noty_before_stat_pkey PRIMARY KEY (not_id, tag_id, per_id, otch_dt),"+
					                                    "CONSTRAINT s_noty_before_stat_not_id_fkey FOREIGN KEY(not_id)"+
						                                    " REFERENCES public.s_notifications(not_id) MATCH SIMPLE"+
						                                    " ON UPDATE CASCADE ON DELETE CASCADE,"+
					                                    "CONSTRAINT s_noty_before_stat_tag_id_fkey FOREIGN KEY(tag_id)"+
						                                    " REFERENCES public.s_tags(tag_id) MATCH SIMPLE"+
						                                    " ON UPDATE CASCADE ON DELETE CASCADE"+
					                                    ")"+
					                                    " WITH("+ 
						                                    " OIDS = FALSE"+
					                                    " ) "
                                        , conn).ExecuteNonQuery();

                                    
                                    // s_options gets the same five opt_id rows that create_new_db
                                    // inserts for a new database; flag_val defaults to false here.
                                    new NpgsqlCommand("CREATE TABLE s_options("+
				                                        "opt_id integer NOT NULL,"+
				                                        "flag_val boolean NOT NULL DEFAULT false,"+
				                                        "opt_val character varying,"+
				                                        "opt_fval oid,"+
				                                        "CONSTRAINT s_options_pkey PRIMARY KEY (opt_id)"+
				                                        ")"+
				                                        " WITH("+ 
				                                        " OIDS = FALSE"+
			                                        " )", conn).ExecuteNonQuery();
                                    new NpgsqlCommand("INSERT INTO s_options(opt_id) VALUES (1)", conn).ExecuteNonQuery();
                                    new NpgsqlCommand("INSERT INTO s_options(opt_id) VALUES (50)", conn).ExecuteNonQuery();
                                    new NpgsqlCommand("INSERT INTO s_options(opt_id) VALUES (3)", conn).ExecuteNonQuery();
                                    new NpgsqlCommand("INSERT INTO s_options(opt_id) VALUES (4)", conn).ExecuteNonQuery();
                                    new NpgsqlCommand("INSERT INTO s_options(opt_id) VALUES (2)", conn).ExecuteNonQuery();
							    }
								
							    //Обновить устаревшее значение
                                new NpgsqlCommand("UPDATE rfindexes SET db_version_svk=" + 13.ToString(), conn).ExecuteNonQuery();

							    //Комит
                                new NpgsqlCommand("COMMIT", conn).ExecuteNonQuery();
						    }
						
						    //Error log
                            REvent lr = new REvent(ELogLevel.UA_LOG_WARN, ELogType.UA_LOGT_USER, "Обновите БД RCollector " + _db_conf.get_short_str() + " с помощью rcs_config -db /update",
							    "Обновите БД RCollector " + _db_conf.get_short_str() + " с помощью rcs_config -db /update, дальнейшая работа приложения невозможна!");
                            // This warning is logged for any version up to 13, even right after a
                            // successful migration, and ret_val stays false. It is logged whatever
                            // write_information says.
                            lr.log();
					    }
					    else
					    {
						    //Error log
                            REvent lr = new REvent(ELogLevel.UA_LOG_WARN, ELogType.UA_LOGT_USER, "Обновите БД RCollector с помощью перезапуска службы!",
							    "Обновите БД RCollector с помощью перезапуска службы, дальнейшая работа приложения невозможна!");
                            // Versions above 13 but below the required one land here. Nothing is
                            // migrated and the log asks for a service restart; the migrations for
                            // these versions are in check_connection_srv.
                            lr.log();
                        }
				    }
                }
				else
				{
				    //Error log
                    REvent lr = new REvent(ELogLevel.UA_LOG_WARN, ELogType.UA_LOGT_USER, "Версия базы данных RexFly(" + _db_conf.get_short_str() + ") не совместима для данной программы.", 
										                        "Версия базы данных RexFly(" + _db_conf.get_short_str() + ") не совместима для данной программы.\r\n"
									                            +"База данных - '"+_db_conf.get_trace_str()+"'\r\n"
                                                                + "Требуемая версия БД rexfly - '" + TrGlobal.VersionRexFlyDbNumber.ToString() + "'\r\n"
									                            + "Текущая версия БД rexfly - '" + num_version.ToString() + "'");
                    if (!write_information)
                    {
                        lr.disable_db_logging();
                    }
                    // A base version below TrGlobal.VersionRexFlyDbNumber is logged and the module
                    // version is not read.
                    lr.log();
                    ret_val = false;
				}
				
				
				//Продолжить
			}
			catch(Npgsql.NpgsqlException pe1)
			{
				//Error log
                string npgsql_err_str = sql_utils.get_err_string_by_npgsql_exc(pe1);

                // logical_error keeps whatever value it had. It is false if the open or the first
                // query failed, and true if a later step, such as a migration command, failed.
                REvent lr = new REvent(ELogLevel.UA_LOG_WARN, ELogType.UA_LOGT_USER, "Ошибка подключения к базе данных [" + npgsql_err_str + "] (" + _db_conf.get_short_str() + ")",
												    "Ошибка подключения к базе данных -" + npgsql_err_str  +"\r\n"
                                                    +"База данных - '"+_db_conf.get_trace_str()+"'\r\n"
                                                    + "Текст исключения - '" + pe1.Message + "'");
                if (!write_information)
                {
                    lr.disable_db_logging();
                }
                lr.log();
                ret_val = false;

				//Продолжить
				
			}
			catch(Exception pe1)
			{
                // Non-Npgsql exceptions, such as a failed cast of a NULL version, are logged the
                // same way but without the bracketed error text.
                REvent lr = new REvent(ELogLevel.UA_LOG_WARN, ELogType.UA_LOGT_USER, "Ошибка подключения к базе данных (" + _db_conf.get_short_str() + ")",
                                                    "База данных - '" + _db_conf.get_trace_str() + "'\r\n"
                                                    + "Текст исключения - '" + pe1.Message + "'");
                    if (!write_information)
                    {
                        lr.disable_db_logging();
                    }
                    lr.log();
                    ret_val = false;
            }
            finally
            {
                // The check connection is closed on every path through the try, so this method
                // leaves no connection open behind it.
                if (conn != null)
                {
                    conn.Close();
                }
			}
            return ret_val;
        }//check_connection

        

		/// <summary>
		/// Closes and drops p_connect only when now_connected is true. A second call returns at
		/// once, and connect and connect_no_vs call it first on every attempt.
		/// </summary>
		public void disconnect()
		{
            if (!now_connected)
            {
                return;
            }
			
			now_connected=false;
            if (p_connect != null)
            {
                p_connect.Close();
                p_connect = null;
            }
			
		}//disconnect
	
		/// <summary>
		/// Получить номер состояния нашей базы данных (не БД)
		/// </summary>
		/// <returns></returns>
		public ulong get_primary_state_index()
		{
			// Returns the global_state that was given to connect, or 10 after connect_no_vs. The
			// value is not cleared by disconnect, but is_connected also requires now_connected.
			return (ulong)primary_state;
		}//get_primary_state_index
		
		/// <summary>
		/// Получить вторичный счетчик внесенных изменений в БД (миграции по сути)
		/// </summary>
		/// <returns></returns>
		public int get_conn_state_index()
		{
			// Starts at 1 and grows by one for each successful connect or connect_no_vs.
			// Reconnects inside the retry loops do not change it.
			return db_conn_state;
		}//get_conn_state_index
		
		
		/// <summary>
		/// Загрузить OID в файл как бинарные данные (used in create_new_att)
		/// </summary>
		public bool load_oid_to_file(uint oid, string full_f_path)
		{
			// Copies a whole large object into a new file at full_f_path, replacing any existing
			// file. PostgreSQL allows large-object access only inside a transaction, so the read
			// runs in one and is committed at the end.
			bool lres=false;
            NpgsqlTransaction tr = null;
			
            try
            {
                NpgsqlLargeObjectManager manager = new NpgsqlLargeObjectManager(p_connect);

                // There is no now_connected check, so the method expects p_connect to be open. A
                // null p_connect throws inside the try and ends in the catch below.
                tr = p_connect.BeginTransaction();
                NpgsqlLargeObjectStream obs = manager.OpenRead(oid);
                if (obs != null)
                {
                    //File stream info
                    System.IO.FileStream f_out_stream = new System.IO.FileStream(full_f_path, System.IO.FileMode.Create, System.IO.FileAccess.ReadWrite);

                    //Load data from the object
                    obs.Seek(0, System.IO.SeekOrigin.Begin);
                    // Starting at 1 lets the loop run at least once. Reads of up to 100 KiB
                    // continue until Read returns 0, so a 250000-byte object takes reads of
                    // 102400, 102400 and 45200 bytes, and then a final 0.
                    int bytesRead = 1;
                    while (bytesRead > 0)
                    {
                        byte[] buffer = new byte[100 * 1024];
                        bytesRead = obs.Read(buffer, 0, 100 * 1024);
                        
                        if (buffer != null)
                        {
                            if (bytesRead > 0)
                            {
                                f_out_stream.Write(buffer, 0, bytesRead);
                            }
                        }
                    }
                    
                    obs.Close();

                    f_out_stream.Close();

                    lres = true;
                }
            }
            catch (Exception pe1)
            {
                // Any failure rolls back, disconnects and wraps the exception with an empty query
                // text. Apart from a null stream, callers see either true or an exception.
                if (tr != null)
                {
                    tr.Rollback();
                }

                disconnect();
                throw new RexDbQueryException("", this, pe1);
            }
            if (tr != null)
            {
                tr.Commit();
            }

			
			return lres;
		}//load_oid_to_file

		/// <summary>
		/// Создать OID с определенным размером (использовать в create_new_att)
		/// </summary>
		public uint create_new_oid(int oid_def_size)
		{
			// Creates a large object and fills it with oid_def_size zero bytes, so that
			// load_bytes_to_oid_existing can later overwrite it in place. Returns the new OID. On
			// failure the result is set to 0 before the rollback, the disconnect and the throw.
			uint lres=0;
            NpgsqlTransaction tr = null;
			
			
            try
            {
                NpgsqlLargeObjectManager manager = new NpgsqlLargeObjectManager(p_connect);

                tr = p_connect.BeginTransaction();

                lres = manager.Create();

                NpgsqlLargeObjectStream obs = manager.OpenReadWrite(lres);

                //Fill all the length of the large object
                obs.Seek(0, System.IO.SeekOrigin.Begin);
                int num_bt = 0;
                // Writes full 1024-byte blocks and shrinks the last one: for 2500 bytes the writes
                // are 1024, 1024 and 452. A size of 0 or less writes nothing and leaves an empty
                // object.
                int block_size = 1024;
                byte[] data = new byte[block_size];
                for (int i = 0; i < block_size; i++)
                {
                    data[i] = 0;
                }
                while (num_bt < oid_def_size)
                {
                    if (num_bt + block_size > oid_def_size)
                    {
                        block_size = (oid_def_size - num_bt);
                    }
                    obs.Write(data, 0, block_size);
                    num_bt += block_size;
                }

                obs.Close();

            }
            catch (Exception pe1)
            {
                lres = 0;
                if (tr != null)
                {
                    tr.Rollback();
                }

                disconnect();
                throw new RexDbQueryException("", this, pe1);
            }
    		if(tr!=null)
    		{
    			// The commit happens after the try, so a commit failure is not caught here and
    			// reaches the caller as the raw Npgsql exception.
    			tr.Commit();
			}

			
			return lres;
		}//create_new_oid

        /// <summary>
        /// Загрузить буфер в существующий BLOB объект (used in create_new_att)
        /// </summary>
        public bool load_bytes_to_oid_existing(byte[] buffer, int bt_count, uint oid)
        {
            // Overwrites the start of an existing large object with the first bt_count bytes of
            // buffer. Bytes of the object past bt_count keep their old contents. A null buffer or
            // a count of 0 returns false before any transaction starts.
            bool lres = false;
            NpgsqlTransaction tr = null;
            try
            {
                if (buffer == null)
                {
                    return false;
                }
                if (bt_count == 0)
                {
                    return false;
                }
                
                NpgsqlLargeObjectManager manager = new NpgsqlLargeObjectManager(p_connect);

                tr = p_connect.BeginTransaction();
                NpgsqlLargeObjectStream obs = manager.OpenReadWrite(oid);

                //Fill all the length of the large object
                obs.Seek(0, System.IO.SeekOrigin.Begin);
                int num_bt = 0;
                int block_size = 1024;
                // Writes go in 1024-byte pieces taken from matching offsets. For bt_count 2500
                // they use buffer offsets 0, 1024 and 2048 with lengths 1024, 1024 and 452. A
                // negative bt_count skips the loop and still returns true.
                while (num_bt < bt_count)
                {
                    if (num_bt + block_size > bt_count)
                    {
                        block_size = (bt_count - num_bt);
                    }
                    obs.Write(buffer, num_bt, block_size);
                    num_bt += block_size;
                }

                obs.Close();

                lres = true;
            }
            catch (System.Exception pe1)
            {
                if (tr != null)
                {
                    tr.Rollback();
                }
                // As in the other large-object helpers, a failure rolls back, drops the connection
                // and throws RexDbQueryException with an empty query text.
                disconnect();
                throw new RexDbQueryException("", this, pe1);
            }
            if (tr != null)
            {
                tr.Commit();
            }

            return lres;
        }//load_bytes_to_oid_existing

        /// <summary>
        /// Записать данные OID в файловый поток
        /// </summary>
        /// <param name="f_stream"></param>
        /// <param name="oid"></param>
        /// <param name="bt_count"></param>
        public void write_oid_to_f_stream(System.IO.FileStream f_stream, uint oid, int bt_count)
        {
            // Writes exactly bt_count bytes from the start of a large object to a stream at its
            // current position. The caller owns the stream and it stays open. Reads take at most
            // 100 KiB each: bt_count 250000 gives reads of 102400, 102400 and 45200 bytes.
            NpgsqlTransaction tr = null;
            try
            {
                NpgsqlLargeObjectManager manager = new NpgsqlLargeObjectManager(p_connect);

                tr = p_connect.BeginTransaction();
                NpgsqlLargeObjectStream obs = manager.OpenRead(oid);
                if (obs != null)
                {
                   
                    //Load data from the object
                    obs.Seek(0, System.IO.SeekOrigin.Begin);
                    int act_readed=1;
                    while (bt_count > 0)
                    {
                        int buffer_len = 100*1024;
                        if (buffer_len > bt_count)
                        {
                            buffer_len = bt_count;
                        }

                        byte[] buffer = new byte[buffer_len];
                        act_readed = obs.Read(buffer, 0, buffer_len);
                        
                        if (act_readed > 0)
                        {
                            f_stream.Write(buffer, 0, act_readed);
                        }
                        bt_count -= act_readed;
                        // A zero-byte read means the object is shorter than bt_count. The loop
                        // stops, and the check below turns the shortfall into an exception.
                        if (act_readed == 0)
                        {
                            //Дисторшен - уменьшили размер файла
                            break;
                        }
                    }

                    obs.Close();

                    if (bt_count != 0)
                    {
                        // This exception is caught by the block below. The caller receives it
                        // wrapped in RexDbQueryException after the transaction is rolled back and
                        // the connection is dropped.
                        throw new System.Exception("Блок файла прочитан не полностью!");
                    }
                }
            }
            catch (Exception pe1)
            {
                if (tr != null)
                {
                    tr.Rollback();
                }
                disconnect();
                throw new RexDbQueryException("", this, pe1);
            }
            if (tr != null)
            {
                tr.Commit();
            }
        }//write_oid_to_f_stream
		 

		/// <summary>
		/// Загрузить файл в OID и вернуть OID
		/// </summary>
		public uint load_file_to_oid(string full_f_name)
		{
			// Reads the whole file into memory, creates a new large object, writes the bytes in
			// one call and returns the new OID. A missing or unreadable file throws before the
			// transaction starts, but the catch still disconnects the object.
			uint lres=0;
            NpgsqlTransaction tr = null;
			try
			{
				
				byte[] in_data=System.IO.File.ReadAllBytes(full_f_name);
				if(in_data==null)
				{
                    return 0;
				}
                NpgsqlLargeObjectManager manager = new NpgsqlLargeObjectManager(p_connect);

                tr = p_connect.BeginTransaction();

				lres =manager.Create();
				
				System.IO.Stream write_stream = manager.OpenReadWrite(lres);
				write_stream.Write(in_data,0,in_data.Length);
                write_stream.Close();
                
			}
			catch(Exception pe1)
			{
				//Выйти с ошибкой
				if(tr!=null)
				{
					tr.Rollback();
				}
				
				disconnect();
				throw new RexDbQueryException("",this,pe1);
			}
			if(tr!=null)
			{
				tr.Commit();
			}
			return lres;
		}//load_file_to_oid
		
		
		
        /// <summary>
        /// Performs the same checks as check_connection, but the version queries set no command
        /// timeout. A module version below 14 is only logged as not updated for the service and is
        /// not migrated here. After a successful update the method returns true in the same call.
        /// </summary>
        public static bool check_connection_srv(RPsDbConfig _db_conf, bool write_information, out bool logical_error)
        {
            // Used in the service build. It applies every migration from the stored module version
            // up to TrGlobal.VersionSvkDbNumber, all in one transaction.
            logical_error = false;

            int num_version_main = -1;
            int num_version = -1;

            // With write_information false, an invalid configuration returns false without any log
            // entry.
            if (_db_conf == null || !_db_conf.is_valid())
            {
                if (write_information)
                {
                    string lserr = "Попытка подключения по неправильным и/или не заполненным параметрам базы данных!";
                    REvent wr = new REvent(ELogLevel.UA_LOG_WARN, ELogType.UA_LOGT_USER, lserr, "");
                    wr.log();
                }
                return false;
            }
            bool ret_val = false;
            string conn_str = _db_conf.get_connection_string(true);

            NpgsqlConnection conn = null;
			try
			{
				conn = new NpgsqlConnection(conn_str);
				conn.Open();

				//Проверить версию БД
                NpgsqlCommand comm = new NpgsqlCommand("SELECT db_version FROM rfindexes ", conn);
                // These reads set no CommandTimeout, so the provider default applies here rather
                // than use_db_command_timeout.
                NpgsqlDataReader dr = comm.ExecuteReader(System.Data.CommandBehavior.Default);
                if (dr.Read())
				{
                    num_version = (int)dr["db_version"];
				}
				dr.Close();

                // As in check_connection, logical_error turns true once the first version query
                // has succeeded.
                logical_error=true;

                if (num_version >= TrGlobal.VersionRexFlyDbNumber)
                {
				    //Проверить версию СВК
                    comm = new NpgsqlCommand("SELECT db_version_svk FROM rfindexes ", conn);
                    dr = comm.ExecuteReader(System.Data.CommandBehavior.Default);
				    if(dr.Read())
				    {
                        num_version_main = (int)dr["db_version_svk"];
				    }
				    dr.Close();

				    //Проверить версию СВК
				    if(num_version_main==TrGlobal.VersionSvkDbNumber)
				    {
					    //Продолжить 
					    new REventTraceDisk("Подключение к базе данных ("+_db_conf.get_short_str()+") - успешное!");
					    ret_val=true;
				    }
				    else
				    {
					    //Error log
					    if(num_version_main>TrGlobal.VersionSvkDbNumber)
					    {
						    REvent lr=new REvent(ELogLevel.UA_LOG_WARN,ELogType.UA_LOGT_USER,"Версия базы данных дополнения (" + _db_conf.get_short_str() + ")  более свежая чем текущая.",
							    "Версия базы данных дополнения (" + _db_conf.get_short_str() + ")  более свежая чем текущая.\r\n"
							    +"База данных - '"+_db_conf.get_trace_str()+"'\r\n"
							    +"Требуемая версия модуля - '"+TrGlobal.VersionSvkDbNumber.ToString()+"'\r\n"
							    +"Текущая версия модуля - '"+num_version_main.ToString()+"'");
                            if (!write_information)
                            {
                                lr.disable_db_logging();
                            }
                            lr.log();
					    }
					    else
					    {
                            // Versions 14 and up are migrated. The blocks below are cumulative, so
                            // a database at version 30 runs every block from <31 onward, in order.
                            if (num_version_main >= 14)
                            {
                                //Обновление базы до последней версии
                                try
                                {
                                    new REventTraceDisk("Начало обновления");
                                    // Everything from here to COMMIT is one transaction. If a step
                                    // throws, the inner catch only traces the message, ret_val
                                    // stays false and COMMIT is never sent.
                                    new NpgsqlCommand("BEGIN", conn).ExecuteNonQuery();

                                    if (num_version_main < 15)
                                    {
                                        // last_send_dt is nullable. was_first gets false in every
                                        // existing row because of its NOT NULL DEFAULT.
                                        new NpgsqlCommand("ALTER TABLE s_noty_before_stat ADD COLUMN last_send_dt date", conn).ExecuteNonQuery();
                                        new NpgsqlCommand("ALTER TABLE s_noty_before_stat ADD COLUMN was_first boolean NOT NULL DEFAULT false", conn).ExecuteNonQuery();
                                    }
                                    if (num_version_main < 16)
                                    {
                                        // setval with the default third argument marks the
                                        // sequence as called, so after setval(…, 1) the first
                                        // nextval returns 2, not 1.
                                        new NpgsqlCommand("CREATE SEQUENCE pif_files_state_seq INCREMENT 1 START 1 MINVALUE 1 MAXVALUE 9223372036854775807 CACHE 1 ", conn).ExecuteNonQuery();
                                        new NpgsqlCommand("SELECT setval('pif_files_state_seq'::regclass, 1)", conn).ExecuteNonQuery();
                                        new NpgsqlCommand("CREATE TABLE s_pif_tags( pif_code character varying NOT NULL,xml_val character varying NOT NULL,CONSTRAINT s_pif_tags_pkey PRIMARY KEY(pif_code) )WITH(OIDS = FALSE)", conn).ExecuteNonQuery();
                                        // serial creates and owns its own sequence for
                                        // pif_file_id. The UNIQUE constraint on file_guid still
                                        // allows many NULLs, because NULL values never compare
                                        // equal.
                                        new NpgsqlCommand("CREATE TABLE s_pif_files( pif_file_id serial NOT NULL,pif_code character varying NOT NULL,file_guid character varying,date_cr timestamp without time zone NOT NULL,otch_date timestamp without time zone NOT NULL,date_send timestamp without time zone,date_last_status timestamp without time zone,date_last_conn timestamp without time zone,source_fname character varying NOT NULL,dest_fname character varying NOT NULL,source_full_path character varying  NOT NULL,dest_full_path character varying  NOT NULL,status_i integer,status_txt_short character varying,status_txt_long character varying,size_source integer NOT NULL DEFAULT 0,size_dest integer NOT NULL DEFAULT 0,cache_full_path character varying,file_data oid,regn character varying,qvit_hash character varying,flag_blocked boolean NOT NULL DEFAULT false,flag_readed boolean NOT NULL DEFAULT false,CONSTRAINT s_pif_files_pkey PRIMARY KEY(pif_file_id),CONSTRAINT s_pif_files_fguid_uniq UNIQUE(file_guid)) WITH(OIDS = FALSE)", conn).ExecuteNonQuery();
                                        // The key (qvit_idx, pif_file_guid) allows one receipt row
                                        // per index per file guid. No foreign key ties it to
                                        // s_pif_files.
                                        new NpgsqlCommand("CREATE TABLE s_pif_qvits( pif_file_guid character varying  NOT NULL,qvit_idx integer NOT NULL,qvit_time timestamp without time zone NOT NULL,qvit_time_status timestamp without time zone NOT NULL,qvit_status_i integer NOT NULL,qvit_status_txt character varying NOT NULL,qvit_status_msg character varying ,qvit_guid character varying NOT NULL,CONSTRAINT s_pif_qvits_pkey PRIMARY KEY(qvit_idx, pif_file_guid) ) WITH(OIDS = FALSE)", conn).ExecuteNonQuery();
                                    }
                                    if (num_version_main < 17)
                                    {
                                        // The new column is nullable, so existing rows get NULL.
                                        new NpgsqlCommand("ALTER TABLE s_files ADD COLUMN file_guid2 character varying", conn).ExecuteNonQuery();
                                    }
                                    if (num_version_main < 18)
                                    {
                                        // was_new_qvit fills existing rows with false. The two
                                        // timestamps start as NULL.
                                        new NpgsqlCommand("ALTER TABLE s_pif_files ADD COLUMN was_new_qvit boolean NOT NULL DEFAULT false", conn).ExecuteNonQuery();
                                        new NpgsqlCommand("ALTER TABLE s_pif_files ADD COLUMN last_note_send timestamp without time zone", conn).ExecuteNonQuery();
                                        new NpgsqlCommand("ALTER TABLE s_pif_files ADD COLUMN date_qvit_info_changed timestamp without time zone", conn).ExecuteNonQuery();
                                        // Adds a timestamp column to rfindexes. Because that table
                                        // holds the version row, the new column is NULL in it
                                        // until other code writes it.
                                        new NpgsqlCommand("ALTER TABLE rfindexes ADD COLUMN last_pif_daily_report_send timestamp without time zone", conn).ExecuteNonQuery();
                                    }
                                    if (num_version_main < 19)
                                    {
                                        new NpgsqlCommand("ALTER TABLE rfindexes ADD COLUMN last_pif_delta_report_send timestamp without time zone", conn).ExecuteNonQuery();
                                    }
                                    if (num_version_main < 20)
                                    {
                                        // s_fns_files_ext shares its primary key with s_fns_files
                                        // and cascades from it, so there is at most one extension
                                        // row per file and it is deleted together with the file.
                                        new NpgsqlCommand("CREATE TABLE s_fns_files_ext(file_id integer NOT NULL, body_long character varying ,body_short character varying, file_data oid, CONSTRAINT s_fns_files_ext_pkey PRIMARY KEY(file_id), CONSTRAINT s_fns_files_ext_fkey FOREIGN KEY(file_id) REFERENCES s_fns_files(file_id) MATCH SIMPLE ON UPDATE CASCADE ON DELETE CASCADE) WITH( OIDS = FALSE)", conn).ExecuteNonQuery();
                                        // proc_status_440_in is filled with 0 in every existing
                                        // row by its NOT NULL DEFAULT.
                                        new NpgsqlCommand("ALTER TABLE s_fns_files ADD COLUMN proc_status_440_in integer NOT NULL DEFAULT 0", conn).ExecuteNonQuery();
                                        new NpgsqlCommand("ALTER TABLE s_fns_files ADD COLUMN f_short_name_root character varying", conn).ExecuteNonQuery();
                                        new NpgsqlCommand("ALTER TABLE s_fns_files ADD COLUMN tmp_sess_guid character varying", conn).ExecuteNonQuery();
                                        // These two sequences get no setval call, so, unlike the
                                        // ones in the <16 and <22 blocks, their first nextval
                                        // returns 1.
                                        new NpgsqlCommand("CREATE SEQUENCE fns311_state_seq INCREMENT 1 START 1 MINVALUE 1 MAXVALUE 9223372036854775807 CACHE 1", conn).ExecuteNonQuery();
                                        new NpgsqlCommand("CREATE SEQUENCE fns440_state_seq INCREMENT 1 START 1 MINVALUE 1 MAXVALUE 9223372036854775807 CACHE 1", conn).ExecuteNonQuery();
                                    }
                                    if (num_version_main < 21)
                                    {
                                        new NpgsqlCommand("ALTER TABLE s_tr_files  ADD COLUMN _fname_hash32 integer", conn).ExecuteNonQuery();
                                        // Partial indexes cover only rows with a non-NULL key.
                                        // Queries must repeat the IS NOT NULL condition, or a
                                        // condition that implies it, for the planner to use them.
                                        new NpgsqlCommand("CREATE INDEX s_tr_files_indx_fnahs ON s_tr_files USING btree (_fname_hash32) WHERE _fname_hash32 IS NOT NULL", conn).ExecuteNonQuery();
                                        new NpgsqlCommand("CREATE INDEX s_fns_files_indx_tr_f_id ON s_fns_files  USING btree(_tr_file_id) WHERE _tr_file_id IS NOT NULL", conn).ExecuteNonQuery();
                                    }
                                    if (num_version_main < 22)
                                    {
                                        // The tab characters inside this SQL are ordinary
                                        // whitespace to the server.
                                        new NpgsqlCommand("CREATE SEQUENCE s_4512_files_id_seq INCREMENT 1 START 1 MINVALUE 1 MAXVALUE 9223372036854775807\tCACHE 1", conn).ExecuteNonQuery();
                                        new NpgsqlCommand("CREATE SEQUENCE f4512_inwork_state_seq INCREMENT 1 START 1 MINVALUE 1 MAXVALUE 9223372036854775807 CACHE 1", conn).ExecuteNonQuery();
                                        new NpgsqlCommand("CREATE SEQUENCE f4512_archive_state_seq INCREMENT 1 START 1 MINVALUE 1 MAXVALUE 9223372036854775807 CACHE 1", conn).ExecuteNonQuery();
                                        new NpgsqlCommand("CREATE SEQUENCE f4512_sending_state_seq INCREMENT 1 START 1 MINVALUE 1 MAXVALUE 9223372036854775807 CACHE 1", conn).ExecuteNonQuery();
                                        new NpgsqlCommand("CREATE SEQUENCE f4512_err_group_id INCREMENT 1 START 1 MINVALUE 1 MAXVALUE 9223372036854775807 CACHE 1", conn).ExecuteNonQuery();
                                        // All five sequences are set to 1 and marked as called, so
                                        // each first nextval returns 2.
                                        new NpgsqlCommand("SELECT setval('f4512_inwork_state_seq'::regclass, 1)", conn).ExecuteNonQuery();
                                        new NpgsqlCommand("SELECT setval('f4512_archive_state_seq'::regclass, 1)", conn).ExecuteNonQuery();
                                        new NpgsqlCommand("SELECT setval('f4512_sending_state_seq'::regclass, 1)", conn).ExecuteNonQuery();
                                        new NpgsqlCommand("SELECT setval('f4512_err_group_id'::regclass, 1)", conn).ExecuteNonQuery();
                                        new NpgsqlCommand("SELECT setval('s_4512_files_id_seq'::regclass, 1)", conn).ExecuteNonQuery();
                                        new NpgsqlCommand("ALTER TABLE s_events ADD COLUMN req_guid character varying", conn).ExecuteNonQuery();
                                        // tr_file_id has no default, so callers must supply ids
                                        // themselves, for example from one of the sequences
                                        // created above.
                                        new NpgsqlCommand("CREATE TABLE s_4512_tr_files(tr_file_id integer NOT NULL,crea_time timestamp without time zone NOT NULL,otch_date timestamp without time zone NOT NULL,f_path_cache character varying  NOT NULL,f_short_name character varying NOT NULL,_fname_hash32 integer NOT NULL,io_type smallint NOT NULL,kvit_time timestamp without time zone,f_path_backup character varying,cntr smallint,tran_type smallint NOT NULL,CONSTRAINT s_4512_tr_files_pkey PRIMARY KEY(tr_file_id))WITH(OIDS = FALSE)", conn).ExecuteNonQuery();
                                        new NpgsqlCommand("CREATE INDEX s_4512_tr_files_indx1\tON s_4512_tr_files USING btree(_fname_hash32)  WHERE _fname_hash32 IS NOT NULL", conn).ExecuteNonQuery();
                                        new NpgsqlCommand("CREATE TABLE s_4512_files(file_id integer NOT NULL,str_doc_req character varying,str_doc_req_act character varying,f_short_name character varying NOT NULL,f_path character varying NOT NULL,f_path_cache character varying, f_path_input_error character varying, f_path_backup character varying,f_size integer NOT NULL,io_type smallint NOT NULL,doc_internal_type integer NOT NULL,doc_type integer,doc_internal_state integer NOT NULL DEFAULT 0,doc_proc_status integer NOT NULL DEFAULT 0,str_proc_status character varying,str_proc_status_long character varying,err_group_id integer,evt_time_cb timestamp without time zone,evt_time_fns timestamp without time zone,evt_time_fts timestamp without time zone,tr_short_name character varying,tr_f_count smallint NOT NULL DEFAULT 0,ems_root_id integer,_4512_tr_file_id integer,_fname_hash32 integer NOT NULL,_ps_name_hash32 integer,win_user_name character varying,is_sub_file boolean NOT NULL DEFAULT false,doc_date timestamp without time zone NOT NULL,dt_create timestamp without time zone NOT NULL,CONSTRAINT s_4512_files_pkey PRIMARY KEY(file_id)\t) WITH(\tOIDS = FALSE)", conn).ExecuteNonQuery();
                                        // The index covers only rows whose doc_internal_state is
                                        // one of the listed values. A query must filter on one of
                                        // those values for the index to apply.
                                        new NpgsqlCommand("CREATE INDEX s_4512_files_ind1 ON s_4512_files USING btree (doc_internal_state, date(dt_create)) WHERE doc_internal_state = 0 OR doc_internal_state = 1 OR doc_internal_state = 4 OR doc_internal_state = 8 OR doc_internal_state = 16 OR doc_internal_state = 32", conn).ExecuteNonQuery();
                                        new NpgsqlCommand("CREATE INDEX s_4512_files_ind2 ON s_4512_files USING btree(ems_root_id) WHERE ems_root_id IS NOT NULL", conn).ExecuteNonQuery();
                                        new NpgsqlCommand("CREATE INDEX s_4512_files_ind3 ON s_4512_files USING btree(_fname_hash32)", conn).ExecuteNonQuery();
                                        new NpgsqlCommand("CREATE INDEX s_4512_files_ind4 ON s_4512_files USING btree(_4512_tr_file_id) WHERE _4512_tr_file_id IS NOT NULL", conn).ExecuteNonQuery();
                                        new NpgsqlCommand("CREATE INDEX s_4512_files_ind5 ON s_4512_files USING btree(_ps_name_hash32) WHERE _ps_name_hash32 IS NOT NULL", conn).ExecuteNonQuery();
                                        // req_id is serial, so the server numbers new requests
                                        // unless a value is given.
                                        new NpgsqlCommand("CREATE TABLE s_user_reqs(req_id serial NOT NULL,req_id_type smallint NOT NULL,req_id_category smallint NOT NULL DEFAULT 0,req_time timestamp without time zone NOT NULL,str_params character varying,req_guid character varying NOT NULL,CONSTRAINT s_user_reqs_pkey PRIMARY KEY(req_id)) WITH(OIDS = FALSE)", conn).ExecuteNonQuery();
                                        new NpgsqlCommand("ALTER TABLE s_pif_files ADD COLUMN flag_was_warn boolean NOT NULL DEFAULT false", conn).ExecuteNonQuery();
                                    }
                                    if (num_version_main < 23)
                                    {
                                        new NpgsqlCommand("CREATE SEQUENCE s_550_files_file_id_seq INCREMENT 1 MINVALUE 1 START 1 CACHE 1", conn).ExecuteNonQuery();
                                        new NpgsqlCommand("SELECT setval('s_550_files_file_id_seq'::regclass, 1)", conn).ExecuteNonQuery();
                                        // file_id takes its default from s_550_files_file_id_seq,
                                        // created just above; the sequence must exist before the
                                        // table. io_type is BIT(1) here, unlike the integer
                                        // io_type columns of the other file tables.
                                        new NpgsqlCommand("CREATE TABLE s_550_files ( file_id integer NOT NULL DEFAULT nextval('s_550_files_file_id_seq'), dt_create TIMESTAMP WITHOUT TIME ZONE NOT NULL, f_name VARCHAR NOT NULL, f_path VARCHAR, f_path_reserv VARCHAR, fname_hash32 INTEGER NOT NULL, doc_date TIMESTAMP WITHOUT TIME ZONE, doc_type INTEGER NOT NULL, io_type BIT(1) NOT NULL, parent_id INTEGER, parent_name VARCHAR, tr_files_count INTEGER DEFAULT 0 NOT NULL, uv_positive BOOLEAN DEFAULT false, uv_reason VARCHAR, tr_file_id INTEGER, ts TIMESTAMP(0) WITHOUT TIME ZONE DEFAULT now(), CONSTRAINT s_550_files_pkey PRIMARY KEY(file_id))", conn).ExecuteNonQuery();
                                        // OWNED BY ties the sequence to the column, so dropping
                                        // s_550_files or that column drops the sequence too.
                                        new NpgsqlCommand("ALTER SEQUENCE s_550_files_file_id_seq OWNED BY s_550_files.file_id", conn).ExecuteNonQuery();
                                        new NpgsqlCommand("CREATE INDEX s_550_files_fname_hash32_idx ON public.s_550_files USING btree(fname_hash32)", conn).ExecuteNonQuery();
                                    }
                                    if (num_version_main < 24)
                                    {
                                        new NpgsqlCommand("CREATE SEQUENCE s_1459_files_id_seq INCREMENT 1 START 1 MINVALUE 1 MAXVALUE 9223372036854775807 CACHE 1", conn).ExecuteNonQuery();
                                        new NpgsqlCommand("CREATE SEQUENCE s_1459_inbox_state_seq INCREMENT 1 START 1 MINVALUE 1 MAXVALUE 9223372036854775807 CACHE 1", conn).ExecuteNonQuery();
                                        new NpgsqlCommand("CREATE SEQUENCE s_1459_abs_out_state_seq INCREMENT 1 START 1 MINVALUE 1 MAXVALUE 9223372036854775807 CACHE 1", conn).ExecuteNonQuery();
                                        new NpgsqlCommand("CREATE SEQUENCE s_1459_tr_out_state_seq INCREMENT 1 START 1 MINVALUE 1 MAXVALUE 9223372036854775807 CACHE 1", conn).ExecuteNonQuery();
                                        new NpgsqlCommand("CREATE SEQUENCE s_1459_closed_state_seq INCREMENT 1 START 1 MINVALUE 1 MAXVALUE 9223372036854775807 CACHE 1", conn).ExecuteNonQuery();
                                        // As in the <22 block, every sequence is set to 1 and
                                        // marked as called, so the first nextval on each returns
                                        // 2.
                                        new NpgsqlCommand("SELECT setval('s_1459_inbox_state_seq'::regclass, 1)", conn).ExecuteNonQuery();
                                        new NpgsqlCommand("SELECT setval('s_1459_abs_out_state_seq'::regclass, 1)", conn).ExecuteNonQuery();
                                        new NpgsqlCommand("SELECT setval('s_1459_files_id_seq'::regclass, 1)", conn).ExecuteNonQuery();
                                        new NpgsqlCommand("SELECT setval('s_1459_tr_out_state_seq'::regclass, 1)", conn).ExecuteNonQuery();
                                        new NpgsqlCommand("SELECT setval('s_1459_closed_state_seq'::regclass, 1)", conn).ExecuteNonQuery();
                                        new NpgsqlCommand("CREATE TABLE s_1459_files(file_id integer NOT NULL,dt_create timestamp without time zone NOT NULL,doc_date timestamp without time zone NOT NULL,ord_num integer,ord_num_yy smallint,proc_date timestamp without time zone,f_short_name character varying NOT NULL,str_doc_req character varying,f_size integer NOT NULL,io_type smallint NOT NULL,doc_type integer NOT NULL,doc_state integer NOT NULL DEFAULT 0,doc_proc_status integer NOT NULL DEFAULT 0,f_path_cache character varying,f_path_backup character varying,f_path_abs character varying,precheck_err_short character varying,precheck_err_long  character varying,evt_time_cb timestamp without time zone,send_time_cb timestamp without time zone,_name_uc_woe character varying NOT NULL,emsg_root_id integer,tr_fts_id integer,tr_fts_name character varying,tr_fts_count integer,tr_kesd_id integer,tr_kesd_name character varying,tr_kesd_count integer,_g0 integer,_n0 integer,_g1 integer,_n1 integer,related_ko_es_fname character varying,CONSTRAINT s_1459_files_pkey PRIMARY KEY(file_id))", conn).ExecuteNonQuery();
                                        // The WHERE clause tests bits of doc_state with &. Only
                                        // queries whose condition implies the same filter can use
                                        // this partial index.
                                        new NpgsqlCommand("CREATE INDEX s_1459_files_ind1 ON s_1459_files USING btree(date(dt_create) DESC,doc_state, _g1 DESC, _n1 DESC) WHERE(doc_state & 15) > 0 AND _g1 IS NOT NULL AND _n1 IS NOT NULL", conn).ExecuteNonQuery();
                                        new NpgsqlCommand("CREATE INDEX s_1459_files_ind2 ON s_1459_files USING btree(date(proc_date) DESC, doc_state) WHERE(doc_state & 12) > 0 AND proc_date IS NOT NULL AND _g1 IS NOT NULL AND _n1 IS NOT NULL", conn).ExecuteNonQuery();
                                        new NpgsqlCommand("CREATE INDEX s_1459_files_ind3 ON s_1459_files USING btree(emsg_root_id) WHERE emsg_root_id IS NOT NULL", conn).ExecuteNonQuery();
                                        // Hash indexes support equality only, so s_1459_files_ind4
                                        // helps lookups with = on _name_uc_woe but not ranges or
                                        // sorting.
                                        new NpgsqlCommand("CREATE INDEX s_1459_files_ind4 ON s_1459_files USING hash(_name_uc_woe)", conn).ExecuteNonQuery();
                                        new NpgsqlCommand("CREATE INDEX s_1459_files_ind5 ON s_1459_files USING btree(tr_fts_id) WHERE tr_fts_id IS NOT NULL", conn).ExecuteNonQuery();
                                        new NpgsqlCommand("CREATE INDEX s_1459_files_ind6 ON s_1459_files USING btree(tr_kesd_id) WHERE tr_kesd_id IS NOT NULL", conn).ExecuteNonQuery();
                                        new NpgsqlCommand("CREATE TABLE s_1459_tr_files(tr_file_id integer NOT NULL,dt_create timestamp without time zone NOT NULL,dt_otch timestamp without time zone NOT NULL,f_path_cache character varying,f_path_backup character varying,f_path_backup_svk character varying,f_short_name character varying NOT NULL,tran_type smallint NOT NULL,cntr smallint,f_size integer NOT NULL,f_count integer NOT NULL,gen_count smallint NOT NULL DEFAULT 0,g0 integer,n0 integer,g1 integer,n1 integer,check_status_ex integer NOT NULL DEFAULT 0,ccf_flag boolean NOT NULL DEFAULT false,CONSTRAINT s_1459_tr_files_pkey PRIMARY KEY(tr_file_id))", conn).ExecuteNonQuery();
                                        new NpgsqlCommand("CREATE INDEX s_1459_tr_files_ind1 ON s_1459_tr_files USING hash( f_short_name)", conn).ExecuteNonQuery();
                                        new NpgsqlCommand("CREATE INDEX s_1459_tr_files_ind2 ON s_1459_tr_files USING btree (g0,n0) WHERE g0 IS NOT NULL AND n0 IS NOT NULL", conn).ExecuteNonQuery();
                                        new NpgsqlCommand("CREATE INDEX s_1459_tr_files_ind3 ON s_1459_tr_files USING btree (g1,n1)  WHERE g1 IS NOT NULL AND n1 IS NOT NULL", conn).ExecuteNonQuery();
                                    }
                                    if (num_version_main < 25)
                                    {
                                        new NpgsqlCommand("CREATE SEQUENCE s_p5_file_id_seq INCREMENT 1 START 1 MINVALUE 1 MAXVALUE 9223372036854775807 CACHE 1", conn).ExecuteNonQuery();
                                        new NpgsqlCommand("CREATE SEQUENCE s_kyc_inbox_state_seq INCREMENT 1 START 1 MINVALUE 1 MAXVALUE 9223372036854775807 CACHE 1", conn).ExecuteNonQuery();
                                        new NpgsqlCommand("CREATE SEQUENCE s_kyc_out_state_seq INCREMENT 1 START 1 MINVALUE 1 MAXVALUE 9223372036854775807 CACHE 1", conn).ExecuteNonQuery();
                                        new NpgsqlCommand("SELECT setval('s_p5_file_id_seq'::regclass, 1)", conn).ExecuteNonQuery();
                                        new NpgsqlCommand("SELECT setval('s_kyc_inbox_state_seq'::regclass, 1)", conn).ExecuteNonQuery();
                                        new NpgsqlCommand("SELECT setval('s_kyc_out_state_seq'::regclass, 1)", conn).ExecuteNonQuery();
                                        // s_kyc_files references s_p5_tr_files below, so this
                                        // table has to be created first within the block.
                                        new NpgsqlCommand("CREATE TABLE  s_p5_tr_files(tr_file_id integer NOT NULL,rc_tr_out_request_id integer,dt_create timestamp without time zone NOT NULL,dt_send timestamp without time zone,tr_file_guid character varying,f_short_name character varying NOT NULL,f_path_cache character varying NOT NULL,f_path_backup character varying,tr_last_status  integer,tr_last_status_txt character varying,tr_last_status_dt timestamp without time zone,tr_reg_num  character varying,tr_reg_num_dt timestamp without time zone,tran_type integer NOT NULL,f_size integer NOT NULL,CONSTRAINT s_kyc_tr_files_pkey PRIMARY KEY(tr_file_id))", conn).ExecuteNonQuery();
                                        new REventTraceDisk("Обновление 6");
                                        new NpgsqlCommand("CREATE INDEX s_p5_tr_files_ind1 ON s_p5_tr_files USING btree( tr_file_guid ) WHERE tr_file_guid IS NOT NULL", conn).ExecuteNonQuery();
                                        new REventTraceDisk("Обновление 7");
                                        // Deleting or renumbering a transfer file in s_p5_tr_files
                                        // cascades to the s_kyc_files rows that point at it.
                                        new NpgsqlCommand("CREATE TABLE s_kyc_files(file_id integer NOT NULL,dt_create timestamp without time zone NOT NULL,doc_date timestamp without time zone,tr_doc_date timestamp without time zone,doc_guid character varying,f_short_name character varying NOT NULL,f_size integer NOT NULL,doc_internal_type integer NOT NULL DEFAULT 0,io_type integer NOT NULL,tr_file_id integer,tr_file_name character varying,tr_file_count integer NOT NULL DEFAULT 0,tr_file_guid character varying,tr_dt_send timestamp without time zone,tr_last_status  integer,tr_last_status_txt character varying,tr_last_status_dt timestamp without time zone,tr_reg_num  character varying,tr_reg_num_dt timestamp without time zone,f_path_backup character varying,f_path_cache character varying,root_doc_id integer,is_hidden boolean  NOT NULL DEFAULT true,in_proc_status integer NOT NULL DEFAULT 0,in_proc_status_txt character varying,CONSTRAINT s_kyc_files_pkey PRIMARY KEY(file_id),CONSTRAINT s_kyc_tr_file_id_fkey FOREIGN KEY(tr_file_id)REFERENCES s_p5_tr_files(tr_file_id) MATCH SIMPLE ON UPDATE CASCADE  ON DELETE CASCADE)", conn).ExecuteNonQuery();
                                        new REventTraceDisk("Обновление 8");
                                        new NpgsqlCommand("CREATE INDEX s_kyc_files_ind1 ON s_kyc_files USING btree( DATE(tr_doc_date) DESC, io_type ) WHERE tr_doc_date IS NOT NULL", conn).ExecuteNonQuery();
                                        new NpgsqlCommand("CREATE INDEX s_kyc_files_ind2 ON s_kyc_files USING btree( tr_file_id DESC )  WHERE tr_file_id IS NOT NULL", conn).ExecuteNonQuery();
                                        new NpgsqlCommand("CREATE INDEX s_kyc_files_ind3 ON s_kyc_files USING btree( DATE(dt_create) )", conn).ExecuteNonQuery();
                                    }
                                    if (num_version_main < 26)
                                    {
                                        new REventTraceDisk("Обновление 26");
                                        // The key (arch_pref, doc_date, is_niner) allows one
                                        // stored ind_val per combination.
                                        new NpgsqlCommand("CREATE TABLE s_4936_tr_indexes( arch_pref character varying  NOT NULL,doc_date timestamp without time zone NOT NULL,is_niner boolean NOT NULL,ind_val integer NOT NULL,CONSTRAINT s_4936_tr_indexes_pkey PRIMARY KEY(arch_pref, doc_date, is_niner))", conn).ExecuteNonQuery();
                                    }
                                    if (num_version_main < 27)
                                    {
                                        new REventTraceDisk("Обновление 27");
                                        // varchar(9) makes the server reject longer bik values
                                        // with an error rather than cut them.
                                        new NpgsqlCommand("ALTER TABLE s_fns_files ADD COLUMN  bik varchar(9)", conn).ExecuteNonQuery();
                                        new NpgsqlCommand("ALTER TABLE s_fns_files ADD COLUMN  evt_time_arch_check timestamp without time zone", conn).ExecuteNonQuery();
                                        // Each NOT NULL DEFAULT column is filled with its default
                                        // in every existing s_fns_files row during the ALTER.
                                        new NpgsqlCommand("ALTER TABLE s_fns_files ADD COLUMN  is_smev  boolean NOT NULL DEFAULT false", conn).ExecuteNonQuery();
                                        new NpgsqlCommand("ALTER TABLE s_fns_files ADD COLUMN  is_ens boolean NOT NULL DEFAULT false", conn).ExecuteNonQuery();
                                        new NpgsqlCommand("ALTER TABLE s_fns_files ADD COLUMN   f_ver smallint NOT NULL DEFAULT 0", conn).ExecuteNonQuery();
                                        new NpgsqlCommand("ALTER TABLE s_fns_files ADD COLUMN   is_kvit_on_arch boolean NOT NULL DEFAULT false", conn).ExecuteNonQuery();
                                        // A hash index on the nullable bik column, limited to
                                        // non-NULL values, for equality lookups only.
                                        new NpgsqlCommand("CREATE INDEX s_fns_files_ind_bik ON s_fns_files USING hash(bik) WHERE bik IS NOT NULL", conn).ExecuteNonQuery();
                                    }
                                    if (num_version_main < 28)
                                    {
                                        new REventTraceDisk("Обновление 28");
                                        new NpgsqlCommand("ALTER TABLE s_fns_files ADD COLUMN smev_client_id character varying", conn).ExecuteNonQuery();
                                        new NpgsqlCommand("ALTER TABLE s_fns_files ADD COLUMN smev_zapros_id character varying", conn).ExecuteNonQuery();
                                    }
                                    if (num_version_main < 29)
                                    {
                                        new REventTraceDisk("Обновление 29");
                                        new NpgsqlCommand("ALTER TABLE s_fns_files ADD COLUMN smev_tran_cache_path character varying", conn).ExecuteNonQuery();
                                    }
                                    if (num_version_main < 30)
                                    {
                                        new REventTraceDisk("Обновление 30");
                                        new NpgsqlCommand("ALTER TABLE s_fns_files ADD COLUMN smev_send_res smallint", conn).ExecuteNonQuery();
                                    }
                                    if (num_version_main < 31)
                                    {
                                        new REventTraceDisk("Обновление 31");
                                        // file_id is serial, and rows are removed with their event
                                        // through the cascading foreign key on evt_id.
                                        new NpgsqlCommand("CREATE TABLE s_events_files_440err(file_id serial NOT NULL, evt_id bigint NOT NULL, file_name character varying NOT NULL, is_archive boolean, rc_error_message character varying, CONSTRAINT s_events_files_440err_pkey PRIMARY KEY(file_id), CONSTRAINT s_events_files_440_evt_id_fkey FOREIGN KEY(evt_id) REFERENCES s_events (evt_id) MATCH SIMPLE ON UPDATE CASCADE ON DELETE CASCADE)", conn).ExecuteNonQuery();
                                    }
                                    if (num_version_main < 32)
                                    {
                                        new REventTraceDisk("Обновление 32");
                                        // All three key columns are NOT NULL with defaults, so
                                        // rows that leave them out still get a complete composite
                                        // key.
                                        new NpgsqlCommand("CREATE TABLE  s_we_events(en_we_type_id integer NOT NULL, key_int_data integer NOT NULL DEFAULT 0, key_text_data character varying NOT NULL DEFAULT '',last_check_dt timestamp without time zone NOT NULL DEFAULT now(), was_evt_fired boolean DEFAULT false,CONSTRAINT s_we_events_pkey PRIMARY KEY(en_we_type_id, key_int_data, key_text_data)) ", conn).ExecuteNonQuery();
                                        new NpgsqlCommand("CREATE TABLE  s_we_notifications(not_id integer NOT NULL,not_type integer NOT NULL,not_type_base integer NOT NULL,not_name character varying  NOT NULL,not_data character varying  NOT NULL,is_active boolean NOT NULL, CONSTRAINT s_we_notifications_pkey PRIMARY KEY(not_id))", conn).ExecuteNonQuery();
                                        new NpgsqlCommand("CREATE SEQUENCE s_we_notifications_not_id_seq INCREMENT 1 START 1 MINVALUE 1 MAXVALUE 9223372036854775807 CACHE 1", conn).ExecuteNonQuery();
                                        new NpgsqlCommand("ALTER TABLE s_fns_files ADD COLUMN smev_tran_out_cba_path character varying", conn).ExecuteNonQuery();
                                        new NpgsqlCommand("ALTER TABLE s_fns_files ADD COLUMN smev_send_fault boolean NOT NULL DEFAULT false", conn).ExecuteNonQuery();
                                        // The partial index needs both smev_zapros_id and
                                        // smev_tran_out_cba_path to be non-NULL, so only queries
                                        // with both conditions can use it.
                                        new NpgsqlCommand("CREATE INDEX s_fns_files_ind_smev_zapros_id ON s_fns_files USING btree(smev_zapros_id ) WHERE smev_zapros_id IS NOT NULL AND smev_tran_out_cba_path IS NOT NULL", conn).ExecuteNonQuery();
                                        // The key (obj_id, local_id) allows one serialised value
                                        // per object and local id. last_save_dt defaults to the
                                        // time of insert.
                                        new NpgsqlCommand("CREATE TABLE s_runtime_ser_data( obj_id integer NOT NULL,local_id integer NOT NULL,ser_data character varying NOT NULL,last_save_dt timestamp without time zone NOT NULL DEFAULT now(),CONSTRAINT s_runtime_ser_data_pkey PRIMARY KEY(obj_id, local_id))", conn).ExecuteNonQuery();
                                    }
                                    if (num_version_main < 33)
                                    {
                                        new NpgsqlCommand("ALTER TABLE s_files ADD COLUMN p5_tr_file_id integer", conn).ExecuteNonQuery();
                                        new NpgsqlCommand("ALTER TABLE s_files ADD COLUMN p5_txt_status character varying", conn).ExecuteNonQuery();
                                        new NpgsqlCommand("ALTER TABLE s_tr_files ADD COLUMN p5_tr_file_id integer", conn).ExecuteNonQuery();
                                        new NpgsqlCommand("ALTER TABLE s_tr_files ADD COLUMN p5_txt_status character varying", conn).ExecuteNonQuery();
                                        // The two partial indexes cover only rows linked to a p5
                                        // transfer file, matching lookups by p5_tr_file_id.
                                        new NpgsqlCommand("CREATE INDEX s_files_ind_p5_tr_file_id ON s_files USING btree(p5_tr_file_id) WHERE p5_tr_file_id IS NOT NULL", conn).ExecuteNonQuery();
                                        new NpgsqlCommand("CREATE INDEX s_tr_files_ind_p5_tr_file_id ON s_tr_files USING btree(p5_tr_file_id) WHERE p5_tr_file_id IS NOT NULL", conn).ExecuteNonQuery();
                                    }
                                    if (num_version_main < 34)
                                    {
                                        // Each stage writes a progress line to the disk trace, so
                                        // after a failed update the trace shows the last stage
                                        // that was reached.
                                        new REventTraceDisk("Обновление БД до версии 34 - этап 1...");
                                        new NpgsqlCommand("ALTER TABLE s_1459_files ADD COLUMN sf_ord_num integer", conn).ExecuteNonQuery();
                                        new NpgsqlCommand("ALTER TABLE s_1459_files ADD COLUMN sf_ord_num_yy smallint", conn).ExecuteNonQuery();
                                        new NpgsqlCommand("ALTER TABLE s_1459_files ADD COLUMN  _sf_g0 integer", conn).ExecuteNonQuery();
                                        new NpgsqlCommand("ALTER TABLE s_1459_files ADD COLUMN  _sf_n0 integer", conn).ExecuteNonQuery();
                                        new NpgsqlCommand("ALTER TABLE s_1459_files ADD COLUMN  _sf_g1 integer", conn).ExecuteNonQuery();
                                        new NpgsqlCommand("ALTER TABLE s_1459_files ADD COLUMN  _sf_n1 integer", conn).ExecuteNonQuery();
                                        new NpgsqlCommand("ALTER TABLE s_1459_files ADD COLUMN upload_date timestamp without time zone", conn).ExecuteNonQuery();
                                        new NpgsqlCommand("ALTER TABLE  s_1459_tr_files  ADD COLUMN sf_g0 integer", conn).ExecuteNonQuery();
                                        new NpgsqlCommand("ALTER TABLE  s_1459_tr_files  ADD COLUMN sf_n0 integer", conn).ExecuteNonQuery();
                                        new NpgsqlCommand("ALTER TABLE  s_1459_tr_files  ADD COLUMN sf_g1 integer", conn).ExecuteNonQuery();
                                        new NpgsqlCommand("ALTER TABLE  s_1459_tr_files  ADD COLUMN sf_n1 integer", conn).ExecuteNonQuery();
                                        // The NOT NULL DEFAULT columns are filled in every
                                        // existing s_1459_tr_files row during the ALTER.
                                        new NpgsqlCommand("ALTER TABLE  s_1459_tr_files  ADD COLUMN sf_check_status_ex integer NOT NULL DEFAULT 0", conn).ExecuteNonQuery();
                                        new NpgsqlCommand("ALTER TABLE  s_1459_tr_files  ADD COLUMN sf_ccf_flag boolean NOT NULL DEFAULT false", conn).ExecuteNonQuery();
                                        new NpgsqlCommand("ALTER TABLE  s_1459_tr_files  ADD COLUMN has_dt_files boolean NOT NULL DEFAULT false", conn).ExecuteNonQuery();
                                        new NpgsqlCommand("ALTER TABLE  s_1459_tr_files  ADD COLUMN has_sf_files boolean NOT NULL DEFAULT false", conn).ExecuteNonQuery();

                                        new REventTraceDisk("Обновление БД до версии 34 - этап 2...");
                                        // Index builds on the large file tables get
                                        // db_update_command_timout_sec, 180 seconds, instead of
                                        // the provider default timeout.
                                        NpgsqlCommand upd_comm = new NpgsqlCommand("CREATE INDEX s_1459_files_ind1_sf ON s_1459_files USING btree(date(dt_create) DESC,doc_state, _sf_g1 DESC, _sf_n1 DESC)  WHERE(doc_state & 15) > 0 AND _sf_g1 IS NOT NULL AND _sf_n1 IS NOT NULL", conn);
                                        upd_comm.CommandTimeout = db_update_command_timout_sec;
                                        upd_comm.ExecuteNonQuery();

                                        new REventTraceDisk("Обновление БД до версии 34 - этап 3...");
                                        upd_comm = new NpgsqlCommand("CREATE INDEX s_1459_files_ind2_sf ON s_1459_files USING btree(date(proc_date) DESC, doc_state) WHERE(doc_state & 12) > 0 AND proc_date IS NOT NULL AND _sf_g1 IS NOT NULL AND _sf_n1 IS NOT NULL", conn);
                                        upd_comm.CommandTimeout = db_update_command_timout_sec;
                                        upd_comm.ExecuteNonQuery();

                                        new REventTraceDisk("Обновление БД до версии 34 - этап 4...");
                                        upd_comm = new NpgsqlCommand("CREATE INDEX  s_1459_tr_files_ind2_sf ON s_1459_tr_files USING btree (sf_g0 ASC NULLS LAST, sf_n0 ASC NULLS LAST)  WHERE sf_g0 IS NOT NULL AND sf_n0 IS NOT NULL", conn);
                                        upd_comm.CommandTimeout = db_update_command_timout_sec;
                                        upd_comm.ExecuteNonQuery();

                                        new REventTraceDisk("Обновление БД до версии 34 - этап 5...");
                                        // IF NOT EXISTS lets this stage pass when the index is
                                        // already there.
                                        upd_comm = new NpgsqlCommand("CREATE INDEX IF NOT EXISTS s_1459_tr_files_ind3_sf ON s_1459_tr_files USING btree (sf_g1 ASC NULLS LAST, sf_n1 ASC NULLS LAST) WHERE sf_g1 IS NOT NULL AND sf_n1 IS NOT NULL", conn);
                                        upd_comm.CommandTimeout = db_update_command_timout_sec;
                                        upd_comm.ExecuteNonQuery();

                                        // dt_from is local time now minus four calendar months.
                                        // Only transfer files of tran_type 2 created since then
                                        // are marked as having dt files.
                                        DateTime dt_from = DateTime.Now;
                                        dt_from = dt_from.AddMonths(-4);

                                        new REventTraceDisk("Обновление БД до версии 34 - этап 6...");
                                        // The date literal is built by
                                        // sql_utils.DateTime_ToSqlDateStr_auto and concatenated
                                        // into the statement, which gets the longer update
                                        // timeout.
                                        upd_comm = new NpgsqlCommand("UPDATE s_1459_tr_files SET has_dt_files = true WHERE tran_type = 2 AND dt_create >= " + sql_utils.DateTime_ToSqlDateStr_auto(dt_from, true), conn);
                                        upd_comm.CommandTimeout = db_update_command_timout_sec;
                                        upd_comm.ExecuteNonQuery();
                                    }
                                    if (num_version_main < 35)
                                    {
                                        new REventTraceDisk("Обновление БД до версии 35 - этап 1...");
                                        new NpgsqlCommand("CREATE TABLE s_5930_files(file_id integer NOT NULL,dt_create timestamp without time zone NOT NULL,doc_date timestamp without time zone NOT NULL,f_short_name character varying NOT NULL,f_size integer NOT NULL,doc_internal_type integer NOT NULL DEFAULT 0,io_type integer NOT NULL,tr_file_id integer,tr_file_name character varying,tr_file_count integer NOT NULL DEFAULT 0,tr_file_guid character varying,tr_dt_send timestamp without time zone,tr_last_status  integer,tr_last_status_txt character varying,tr_last_status_dt timestamp without time zone,tr_reg_num  character varying,tr_reg_num_dt timestamp without time zone,oes_path_backup character varying,oes_path_cache character varying,root_doc_id integer,In_proс_err_user_fl boolean  NOT NULL DEFAULT false,In_proc_err_txt character varying,ed_no character varying NOT NULL,ed_author character varying NOT NULL,ed_receiver character varying NOT NULL,is_cb_initial boolean  NOT NULL DEFAULT false,ref_ed_no character varying,ref_ed_fname character varying,attached_fname character varying,attached_path_backup character varying,attached_path_tmp_cache character varying,attached_fsize integer,c208_res integer,c208_res_annotation character varying,oes_file_hash32 integer,last_es_answer_fname character varying,was_es_user_notify boolean  NOT NULL DEFAULT false,was_msg_bckp_user_notify boolean NOT NULL DEFAULT false, CONSTRAINT s_5930_files_pkey PRIMARY KEY(file_id))", conn).ExecuteNonQuery();
                                        new REventTraceDisk("Обновление БД до версии 35 - этап 2...");
                                        // The three new sequences are set to 1 just below, so each
                                        // first nextval returns 2.
                                        new NpgsqlCommand("CREATE SEQUENCE s_5930_inbox_state_seq INCREMENT 1 START 1 MINVALUE 1 MAXVALUE 9223372036854775807 CACHE 1", conn).ExecuteNonQuery();
                                        new NpgsqlCommand("CREATE SEQUENCE s_5930_outbox_state_seq INCREMENT 1 START 1 MINVALUE 1 MAXVALUE 9223372036854775807 CACHE 1", conn).ExecuteNonQuery();
                                        new NpgsqlCommand("CREATE SEQUENCE s_5930_file_id_seq INCREMENT 1 START 1 MINVALUE 1 MAXVALUE 9223372036854775807 CACHE 1", conn).ExecuteNonQuery();
                                        new REventTraceDisk("Обновление БД до версии 35 - этап 3...");
                                        new NpgsqlCommand("SELECT setval('s_5930_inbox_state_seq'::regclass, 1)", conn).ExecuteNonQuery();
                                        new NpgsqlCommand("SELECT setval('s_5930_outbox_state_seq'::regclass, 1)", conn).ExecuteNonQuery();
                                        new NpgsqlCommand("SELECT setval('s_5930_file_id_seq'::regclass, 1)", conn).ExecuteNonQuery();
                                        new REventTraceDisk("Обновление БД до версии 35 - этап 4...");
                                        // IF NOT EXISTS lets these index creations pass if the
                                        // index already exists.
                                        new NpgsqlCommand("CREATE INDEX IF NOT EXISTS s_5930_files_ind1  ON s_5930_files USING btree(root_doc_id) WHERE root_doc_id IS NOT NULL", conn).ExecuteNonQuery();
                                        new NpgsqlCommand("CREATE INDEX IF NOT EXISTS s_5930_files_ind2  ON s_5930_files USING btree(f_short_name) ", conn).ExecuteNonQuery();
                                        new NpgsqlCommand("CREATE INDEX IF NOT EXISTS s_5930_files_ind3  ON s_5930_files USING btree(ed_author,doc_date,ed_no )", conn).ExecuteNonQuery();
                                        new NpgsqlCommand("CREATE INDEX IF NOT EXISTS s_5930_files_ind4 ON s_5930_files USING btree(tr_file_id)  WHERE tr_file_id IS NOT NULL", conn).ExecuteNonQuery();
                                        new REventTraceDisk("Обновление БД до версии 35 - этап 5...");
                                        // s_5930_files_ext shares file_id with s_5930_files, but
                                        // this block declares no foreign key between them.
                                        new NpgsqlCommand("CREATE TABLE s_5930_files_ext(file_id integer NOT NULL, body_long character varying ,file_data oid, CONSTRAINT s_5930_files_ext_pkey PRIMARY KEY(file_id))", conn).ExecuteNonQuery();
                                    }
                                    if (num_version_main < 36)
                                    {
                                        new REventTraceDisk("Обновление БД до версии 36 - ...");
                                        new NpgsqlCommand("ALTER TABLE s_5930_files ADD COLUMN abs_actual_path character varying", conn).ExecuteNonQuery();
                                        // test_flow fills existing rows with false; the other new
                                        // columns are NULL.
                                        new NpgsqlCommand("ALTER TABLE s_5930_files ADD COLUMN test_flow boolean NOT NULL DEFAULT false", conn).ExecuteNonQuery();
                                        new NpgsqlCommand("ALTER TABLE s_5930_files ADD COLUMN receipt_files_guid character varying", conn).ExecuteNonQuery();
                                        new NpgsqlCommand("CREATE INDEX IF NOT EXISTS s_5930_files_ind_rcp_fg ON s_5930_files USING btree(receipt_files_guid) WHERE receipt_files_guid IS NOT NULL", conn).ExecuteNonQuery();
                                        // IF NOT EXISTS lets the table creation pass when
                                        // s_closing_commands is already present.
                                        new NpgsqlCommand("CREATE TABLE IF NOT EXISTS s_closing_commands(user_guid character varying  NOT NULL,login_dt timestamp without time zone NOT NULL DEFAULT now(),user_name character varying , to_close boolean NOT NULL DEFAULT false,  CONSTRAINT s_closing_commands_pkey PRIMARY KEY(user_guid))", conn).ExecuteNonQuery();
                                    }
                                    // Runs only for a stored version of exactly 35 or 36. IF
                                    // EXISTS makes the drop a no-op when the constraint is absent.
                                    if (num_version_main == 36 || num_version_main == 35)
                                    {
                                        new NpgsqlCommand("ALTER TABLE s_5930_files_ext DROP CONSTRAINT IF EXISTS s_5930_files_ext_fkey", conn).ExecuteNonQuery();
                                    }
                                    if (num_version_main < 37)
                                    {
                                        new REventTraceDisk("Обновление БД до версии 37 - ...");
                                        new NpgsqlCommand("CREATE INDEX IF NOT EXISTS s_5930_files_dt_create_iot ON s_5930_files USING btree(io_type, date(dt_create) DESC)", conn).ExecuteNonQuery();
                                        new NpgsqlCommand("CREATE INDEX IF NOT EXISTS s_5930_files_doc_date_iot ON s_5930_files USING btree(io_type, date(doc_date) DESC)", conn).ExecuteNonQuery();
                                        // The receipt columns start as NULL. The partial index
                                        // below covers only rows where rcpt_guid has been set.
                                        new NpgsqlCommand("ALTER TABLE s_5930_files_ext ADD COLUMN rcpt_guid character varying", conn).ExecuteNonQuery();
                                        new NpgsqlCommand("ALTER TABLE s_5930_files_ext ADD COLUMN rcpt_backup_path character varying", conn).ExecuteNonQuery();
                                        new NpgsqlCommand("CREATE INDEX IF NOT EXISTS s_5930_files_ext_rcpt_guid ON s_5930_files_ext USING btree(rcpt_guid) WHERE rcpt_guid IS NOT NULL ", conn).ExecuteNonQuery();
                                        new NpgsqlCommand("CREATE SEQUENCE s_blobs_files_rc_tag_seq INCREMENT 1 START 1 MINVALUE 1 MAXVALUE 9223372036854775807 CACHE 1", conn).ExecuteNonQuery();
                                        new NpgsqlCommand("CREATE TABLE s_blobs_files_tags(rc_tag_file_id INTEGER NOT NULL,rc_file_group_id character varying,f_size INTEGER NOT NULL,f_name character varying NOT NULL,rc_receiver_id INTEGER NOT NULL,is_ready BOOLEAN NOT NULL DEFAULT false,dt_create timestamp without time zone NOT NULL DEFAULT now(),err_msg character varying,CONSTRAINT s_blobs_files_tags_pkey PRIMARY KEY(rc_tag_file_id))", conn).ExecuteNonQuery();
                                        // ON DELETE SET NULL keeps blob rows when their tag row is
                                        // deleted and leaves rc_tag_file_id NULL in them.
                                        new NpgsqlCommand("CREATE TABLE s_blobs_files(blob_id oid NOT NULL,block_size INTEGER NOT NULL,real_size INTEGER NOT NULL DEFAULT 0,ord_num INTEGER NOT NULL,rc_tag_file_id INTEGER,CONSTRAINT s_blobs_files_pkey PRIMARY KEY(blob_id), CONSTRAINT s_blobs_files_fkey FOREIGN KEY(rc_tag_file_id) REFERENCES s_blobs_files_tags(rc_tag_file_id) MATCH SIMPLE ON UPDATE CASCADE ON DELETE SET NULL)", conn).ExecuteNonQuery();
                                        // The tag sequence is set to 1 and marked as called, so
                                        // the first new tag id from nextval is 2.
                                        new NpgsqlCommand("SELECT setval('s_blobs_files_rc_tag_seq'::regclass, 1)", conn).ExecuteNonQuery();
                                    }
                                    if (num_version_main < 38)
                                    {
                                        new REventTraceDisk("Обновление БД до версии 38 - ...");
                                        new NpgsqlCommand("CREATE SEQUENCE s_azv_inbox_state_seq INCREMENT 1 START 1 MINVALUE 1 MAXVALUE 9223372036854775807 CACHE 1", conn).ExecuteNonQuery();
                                        new NpgsqlCommand("CREATE SEQUENCE s_azv_outbox_state_seq INCREMENT 1 START 1 MINVALUE 1 MAXVALUE 9223372036854775807 CACHE 1", conn).ExecuteNonQuery();
                                        new NpgsqlCommand("CREATE SEQUENCE s_azv_file_id_seq INCREMENT 1 START 1 MINVALUE 1 MAXVALUE 9223372036854775807 CACHE 1", conn).ExecuteNonQuery();
                                        new NpgsqlCommand("SELECT setval('s_azv_inbox_state_seq'::regclass, 1)", conn).ExecuteNonQuery();
                                        new NpgsqlCommand("SELECT setval('s_azv_outbox_state_seq'::regclass, 1)", conn).ExecuteNonQuery();
                                        new NpgsqlCommand("SELECT setval('s_azv_file_id_seq'::regclass, 1)", conn).ExecuteNonQuery();
                                        // file_id has no default, so ids are expected to come from
                                        // s_azv_file_id_seq, which is created and set above.
                                        new NpgsqlCommand("CREATE TABLE s_azv_files(file_id integer NOT NULL,dt_create timestamp without time zone NOT NULL,doc_date timestamp without time zone NOT NULL,f_short_name character varying NOT NULL,f_short_name_woe character varying  NOT NULL,f_size integer NOT NULL,doc_internal_type integer NOT NULL DEFAULT 0,io_type integer NOT NULL,tr_file_id integer,tr_file_name character varying ,tr_file_count integer NOT NULL DEFAULT 0,tr_file_guid character varying,tr_dt_send timestamp without time zone,tr_last_status integer,tr_last_status_txt character varying,tr_last_status_dt timestamp without time zone,tr_reg_num character varying,tr_reg_num_dt timestamp without time zone,oes_path_backup character varying,oes_path_cache character varying,root_doc_id integer, tr_answered_file_id integer,proc_res integer NOT NULL DEFAULT 0,id_zapr character varying,is_card boolean NOT NULL DEFAULT false,test_flow boolean NOT NULL DEFAULT false,abs_actual_path character varying,receipt_files_guid character varying,CONSTRAINT s_azv_files_pkey PRIMARY KEY(file_id))", conn).ExecuteNonQuery();
                                        new NpgsqlCommand("CREATE INDEX s_azv_files_doc_date_iot ON s_azv_files USING btree(io_type ASC NULLS LAST, date(doc_date) DESC NULLS FIRST)", conn).ExecuteNonQuery();
                                        new NpgsqlCommand("CREATE INDEX s_azv_files_dt_create_iot  ON s_azv_files USING btree(io_type ASC NULLS LAST, date(dt_create) DESC NULLS FIRST)", conn).ExecuteNonQuery();
                                        new NpgsqlCommand("CREATE INDEX s_azv_files_ind1 ON s_azv_files USING btree(root_doc_id ASC NULLS LAST)   WHERE root_doc_id IS NOT NULL", conn).ExecuteNonQuery();
                                        new NpgsqlCommand("CREATE INDEX s_azv_files_ind2 ON s_azv_files USING btree(tr_answered_file_id ASC NULLS LAST) WHERE tr_answered_file_id IS NOT NULL", conn).ExecuteNonQuery();
                                        new NpgsqlCommand("CREATE INDEX s_azv_files_ind3 ON s_azv_files USING btree(f_short_name  ASC NULLS LAST)", conn).ExecuteNonQuery();
                                        new NpgsqlCommand("CREATE INDEX s_azv_files_ind4 ON s_azv_files USING btree(tr_file_id ASC NULLS LAST)  WHERE tr_file_id IS NOT NULL", conn).ExecuteNonQuery();
                                        new NpgsqlCommand("CREATE INDEX s_azv_files_ind_rcp_fg ON s_azv_files USING btree(receipt_files_guid ASC NULLS LAST) WHERE receipt_files_guid IS NOT NULL", conn).ExecuteNonQuery();
                                        new NpgsqlCommand("CREATE INDEX s_azv_files_ind_sh_woe ON s_azv_files USING btree(f_short_name_woe ) WHERE f_short_name_woe IS NOT NULL", conn).ExecuteNonQuery();
                                    }
                                    if (num_version_main < 39)
                                    {
                                        new REventTraceDisk("Обновление БД до версии 39 - ...");
                                        new NpgsqlCommand("CREATE SEQUENCE s_tmp_delta_arch_foiv_in_seq INCREMENT 1 START 1 MINVALUE 1 MAXVALUE 9223372036854775807 CACHE 1", conn).ExecuteNonQuery();
                                        new NpgsqlCommand("SELECT setval('s_tmp_delta_arch_foiv_in_seq'::regclass, 1)", conn).ExecuteNonQuery();
                                        // The key file_id has no default; the sequence created
                                        // above is set to 1, so its first nextval returns 2.
                                        new NpgsqlCommand("CREATE TABLE s_tmp_delta_arch_foiv_in(file_id integer NOT NULL,arch_file_id integer,dt_create timestamp without time zone NOT NULL,dt_warning timestamp without time zone NOT NULL,volume_id integer NOT NULL,state integer NOT NULL,es_short_name character varying NOT NULL,es_short_name_lc character varying NOT NULL,es_full_path character varying,arch_short_name character varying,arch_full_path character varying,source_dir_path character varying NOT NULL,arch_f_count integer,arch_es_f_count integer,warn_try_count integer NOT NULL DEFAULT 0,err_flag_es_missing boolean NOT NULL DEFAULT false,err_flag_arch_missing boolean NOT NULL DEFAULT false,CONSTRAINT s_tmp_delta_arch_foiv_in_pkey PRIMARY KEY(file_id))", conn).ExecuteNonQuery();
                                        new NpgsqlCommand("CREATE INDEX s_tmp_delta_arch_foiv_in_ind1 ON s_tmp_delta_arch_foiv_in USING btree(arch_file_id) WHERE arch_file_id IS NOT NULL ", conn).ExecuteNonQuery();
                                        // Lookups by volume and lower-case name use the second
                                        // index; es_short_name_lc is a separate NOT NULL column.
                                        new NpgsqlCommand("CREATE INDEX s_tmp_delta_arch_foiv_in_ind2 ON s_tmp_delta_arch_foiv_in USING btree(volume_id, es_short_name_lc)", conn).ExecuteNonQuery();
                                    }
                                    if (num_version_main < 40)
                                    {
                                        new REventTraceDisk("Обновление БД до версии 40 - ...");
                                        // A hash index, limited to non-NULL rc_file_group_id, for
                                        // equality lookups of a file group.
                                        new NpgsqlCommand("CREATE INDEX s_blobs_files_tags_grp_id ON s_blobs_files_tags USING hash(rc_file_group_id) WHERE rc_file_group_id IS NOT NULL", conn).ExecuteNonQuery();
                                        new NpgsqlCommand("ALTER TABLE s_blobs_files_tags ADD COLUMN rc_file_group_ex_data character varying", conn).ExecuteNonQuery();
                                    }
                                    if (num_version_main < 41)
                                    {
                                        new REventTraceDisk("Обновление БД до версии 41 - ...");
                                        // Both commands on s_fns_files get the longer update
                                        // timeout.
                                        NpgsqlCommand upd_comm = new NpgsqlCommand("ALTER TABLE s_fns_files ADD COLUMN es_file_id character varying", conn);
                                        upd_comm.CommandTimeout = db_update_command_timout_sec;
                                        upd_comm.ExecuteNonQuery();

                                        upd_comm = new NpgsqlCommand("CREATE INDEX s_fns_files_es_file_id ON s_fns_files USING hash(es_file_id) WHERE es_file_id IS NOT NULL", conn);
                                        upd_comm.CommandTimeout = db_update_command_timout_sec;
                                        upd_comm.ExecuteNonQuery();
                                    }
                                    if (num_version_main < 42)
                                    {
                                        new REventTraceDisk("Обновление БД до версии 42 - ...");
                                        new NpgsqlCommand("ALTER TABLE s_4512_tr_files\tADD COLUMN epvv_tr_file_name character varying", conn).ExecuteNonQuery();
                                        new NpgsqlCommand("ALTER TABLE s_4512_tr_files\tADD COLUMN epvv_tr_dt_send  timestamp without time zone", conn).ExecuteNonQuery();
                                        new NpgsqlCommand("ALTER TABLE s_4512_tr_files\tADD COLUMN epvv_tr_file_guid character varying", conn).ExecuteNonQuery();
                                        // One command text holds several ALTER statements
                                        // separated by semicolons. Npgsql runs them as one batch
                                        // inside the surrounding transaction, and if one fails the
                                        // whole migration is not committed.
                                        new NpgsqlCommand(" ALTER TABLE s_4512_tr_files ADD COLUMN epvv_tr_last_status integer; ALTER TABLE s_4512_tr_files ADD COLUMN epvv_tr_last_status_txt character varying; ALTER TABLE s_4512_tr_files ADD COLUMN epvv_tr_last_status_dt  timestamp without time zone; ALTER TABLE s_4512_tr_files ADD COLUMN epvv_reg_num character varying; ALTER TABLE s_4512_files ADD COLUMN epvv_send_mode integer DEFAULT 0", conn).ExecuteNonQuery();
                                        new NpgsqlCommand("CREATE INDEX s_4512_tr_files_epvv_tr_file_name ON s_4512_tr_files USING hash(epvv_tr_file_name) WHERE epvv_tr_file_name IS NOT NULL", conn).ExecuteNonQuery();
                                        new NpgsqlCommand("ALTER TABLE s_1459_tr_files\tADD COLUMN epvv_tr_file_name character varying", conn).ExecuteNonQuery();
                                        new NpgsqlCommand("ALTER TABLE s_1459_tr_files\tADD COLUMN epvv_tr_dt_send  timestamp without time zone", conn).ExecuteNonQuery();
                                        new NpgsqlCommand("ALTER TABLE s_1459_tr_files\tADD COLUMN epvv_tr_file_guid character varying", conn).ExecuteNonQuery();
                                        // The same set of epvv columns is added to s_1459_tr_files
                                        // and s_1459_files as to the 4512 tables above.
                                        new NpgsqlCommand(" ALTER TABLE s_1459_tr_files ADD COLUMN epvv_tr_last_status integer; ALTER TABLE s_1459_tr_files ADD COLUMN epvv_tr_last_status_txt character varying; ALTER TABLE s_1459_tr_files ADD COLUMN epvv_tr_last_status_dt  timestamp without time zone; ALTER TABLE s_1459_tr_files ADD COLUMN epvv_reg_num character varying; ALTER TABLE s_1459_files ADD COLUMN epvv_send_mode integer DEFAULT 0", conn).ExecuteNonQuery();
                                        new NpgsqlCommand("CREATE INDEX s_1459_tr_files_epvv_tr_file_name ON s_1459_tr_files USING hash(epvv_tr_file_name) WHERE epvv_tr_file_name IS NOT NULL", conn).ExecuteNonQuery();
                                    }
                                    if (num_version_main < 43)
                                    {
                                        new REventTraceDisk("Обновление БД до версии 43 - ...");
                                        // The foreign key points back to s_211p itself, so
                                        // deleting a root row cascades to every row whose
                                        // root_es_id refers to it.
                                        NpgsqlCommand upd_comm = new NpgsqlCommand("CREATE TABLE s_211p(es_id serial NOT NULL, dt_create timestamp without time zone NOT NULL,doc_date timestamp without time zone NOT NULL,   root_es_id integer, es_type INTEGER NOT NULL,dt_smev_q timestamp without time zone, id_zapros  character varying NOT NULL,num_zapros  character varying NOT NULL, proc_status INTEGER NOT NULL DEFAULT 0,smev_client_id character varying NOT NULL,  smev_tran_out_cba_path character varying,smev_send_fault boolean DEFAULT false,   CONSTRAINT s_211p_pkey PRIMARY KEY(es_id),CONSTRAINT s_211p_fkey FOREIGN KEY(root_es_id) REFERENCES s_211p(es_id) MATCH SIMPLE ON UPDATE CASCADE ON DELETE CASCADE)", conn);
                                        upd_comm.CommandTimeout = db_update_command_timout_sec;
                                        upd_comm.ExecuteNonQuery();

                                        upd_comm = new NpgsqlCommand("CREATE INDEX s_211p_ind1 ON s_211p USING hash( id_zapros ) WHERE id_zapros IS NOT NULL", conn);
                                        upd_comm.CommandTimeout = db_update_command_timout_sec;
                                        upd_comm.ExecuteNonQuery();

                                        upd_comm = new NpgsqlCommand("ALTER TABLE s_fns_files ADD COLUMN dt_q_smev timestamp without time zone", conn);
                                        upd_comm.CommandTimeout = db_update_command_timout_sec;
                                        upd_comm.ExecuteNonQuery();

                                        upd_comm = new NpgsqlCommand("ALTER TABLE s_fns_files ADD COLUMN smev_flow_type INTEGER", conn);
                                        upd_comm.CommandTimeout = db_update_command_timout_sec;
                                        upd_comm.ExecuteNonQuery();
                                    }
                                    if (num_version_main < 44)
                                    {
                                        new REventTraceDisk("Обновление БД до версии 44 - ...");
                                        NpgsqlCommand upd_comm = new NpgsqlCommand("CREATE TABLE s_p5_rfoiv_out_files(tr_file_id integer NOT NULL,doc_date timestamp without time zone,f_short_name character varying NOT NULL,file_count integer,rfoiv_st_code character varying NOT NULL,backup_arch_path character varying,f_size integer NOT NULL,test_flow boolean NOT NULL DEFAULT false, CONSTRAINT s_p5_rfoiv_out_files_pkey PRIMARY KEY(tr_file_id),CONSTRAINT s_p5_rfoiv_out_files_fkey FOREIGN KEY(tr_file_id) REFERENCES s_p5_tr_files(tr_file_id) MATCH SIMPLE ON UPDATE CASCADE ON DELETE CASCADE) ", conn);
                                        upd_comm.CommandTimeout = db_update_command_timout_sec;
                                        upd_comm.ExecuteNonQuery();

                                        upd_comm = new NpgsqlCommand("CREATE INDEX IF NOT EXISTS s_p5_rfoiv_out_files_ind1  ON s_p5_rfoiv_out_files USING btree (rfoiv_st_code) ", conn);
                                        upd_comm.CommandTimeout = db_update_command_timout_sec;
                                        upd_comm.ExecuteNonQuery();
                                    }
                                    if (num_version_main < 45)
                                    {
                                        new REventTraceDisk("Обновление БД до версии 45 - ...");
                                        NpgsqlCommand upd_comm = new NpgsqlCommand("ALTER TABLE s_fns_files ADD COLUMN smev_message_id character varying", conn);
                                        upd_comm.CommandTimeout = db_update_command_timout_sec;
                                        upd_comm.ExecuteNonQuery();
                                    }
                                    if (num_version_main < 46)
                                    {
                                        new REventTraceDisk("Обновление БД до версии 46 - ...");
                                        // es_f_name is the primary key, so each message file name
                                        // maps to a single archive name.
                                        NpgsqlCommand upd_comm = new NpgsqlCommand("CREATE TABLE s_curr_contr_out_arch_info(es_f_name character varying NOT NULL,arch_f_name character varying NOT NULL, CONSTRAINT s_curr_contr_pkey PRIMARY KEY(es_f_name))", conn);
                                        upd_comm.CommandTimeout = db_update_command_timout_sec;
                                        upd_comm.ExecuteNonQuery();

                                        // The self-referencing foreign key uses ON DELETE SET
                                        // NULL, so deleting a parent row sets parent_file_id to
                                        // NULL in its children instead of deleting them.
                                        upd_comm = new NpgsqlCommand("CREATE TABLE s_sfr_2207(file_id serial NOT NULL,parent_file_id integer,dt_create timestamp without time zone NOT NULL,es_req_date timestamp without time zone NOT NULL,es_req_num character varying NOT NULL,es_first_name character varying NOT NULL,es_last_name character varying NOT NULL,es_patron character varying NOT NULL,es_acc_num character varying NOT NULL,es_acc_dt_start character varying NOT NULL,es_acc_dt_end character varying NOT NULL,f_short_name character varying NOT NULL,att_f_short_name character varying,io_type integer NOT NULL,smev_client_id character varying NOT NULL,smev_in_dt timestamp without time zone,backup_full_f_path character varying,backup_full_att_f_path character varying,dt_last_check_msg_dt_out timestamp without time zone,dt_last_check_msg_dt_out_count integer NOT NULL DEFAULT(0),dt_last_check_smev_msg_id timestamp without time zone,dt_last_check_smev_msg_id_count integer NOT NULL DEFAULT(0),smev_msg_dt_out timestamp without time zone,smev_msg_id character varying,cba_msg_full_f_path character varying NOT NULL,cba_msg_loc_cache_f_path character varying NOT NULL,ssf_message character varying, is_absolete boolean NOT NULL DEFAULT(false), is_emul_test boolean NOT NULL DEFAULT(false), CONSTRAINT s_sfr_2207_pkey PRIMARY KEY(file_id), CONSTRAINT s_sfr_2207_fkey FOREIGN KEY(parent_file_id) REFERENCES s_sfr_2207(file_id) MATCH SIMPLE  ON UPDATE CASCADE ON DELETE SET NULL)", conn);
                                        upd_comm.CommandTimeout = db_update_command_timout_sec;
                                        upd_comm.ExecuteNonQuery();

                                        upd_comm = new NpgsqlCommand("CREATE INDEX s_sfr_2207_ind1 ON s_sfr_2207 USING hash(cba_msg_full_f_path)", conn);
                                        upd_comm.CommandTimeout = db_update_command_timout_sec;
                                        upd_comm.ExecuteNonQuery();

                                        upd_comm = new NpgsqlCommand("CREATE INDEX s_sfr_2207_ind2 ON s_sfr_2207 USING btree(es_acc_num, es_first_name, es_last_name, es_patron)", conn);
                                        upd_comm.CommandTimeout = db_update_command_timout_sec;
                                        upd_comm.ExecuteNonQuery();

                                        upd_comm = new NpgsqlCommand("CREATE INDEX s_sfr_2207_ind3 ON s_sfr_2207 USING btree(smev_client_id, io_type)", conn);
                                        upd_comm.CommandTimeout = db_update_command_timout_sec;
                                        upd_comm.ExecuteNonQuery();
                                    }
                                    if (num_version_main < 47)
                                    {
                                        new REventTraceDisk("Обновление БД до версии 47 - ...");
                                        NpgsqlCommand upd_comm = new NpgsqlCommand("CREATE TABLE s_notar234(file_id serial NOT NULL, io_type integer NOT NULL,dt_create timestamp without time zone NOT NULL,doc_date  timestamp without time zone,req_guid character varying NOT NULL,org_to character varying,root_es_id integer,dt_smev_q timestamp without time zone,smev_client_id character varying NOT NULL,smev_msg_id character varying,cba_msg_full_f_path character varying,cba_att_full_f_path character varying,cba_abs_full_f_path character varying,cba_sig_full_f_path character varying,cba_msg_loc_cache_f_path character varying NOT NULL,ssf_message character varying,backup_abs_f_path character varying,backup_att_f_path character varying,abs_short_f_name character varying,att_short_f_name character varying,ex_data character varying,is_absolete boolean NOT NULL DEFAULT(false),is_emul_test boolean NOT NULL DEFAULT(false),dt_last_check_smev_msg_id_count integer NOT NULL DEFAULT(0),CONSTRAINT s_notar234_pkey PRIMARY KEY(file_id))", conn);
                                        upd_comm.CommandTimeout = db_update_command_timout_sec;
                                        upd_comm.ExecuteNonQuery();

                                        upd_comm = new NpgsqlCommand("CREATE INDEX s_notar234_ind3 ON s_notar234 USING hash(cba_msg_full_f_path)", conn);
                                        upd_comm.CommandTimeout = db_update_command_timout_sec;
                                        upd_comm.ExecuteNonQuery();

                                        upd_comm = new NpgsqlCommand("CREATE INDEX s_notar234_ind1 ON s_notar234 USING hash(req_guid)", conn);
                                        upd_comm.CommandTimeout = db_update_command_timout_sec;
                                        upd_comm.ExecuteNonQuery();

                                        // A partial index limited to io_type = 0, so only queries
                                        // that filter on that value can use it.
                                        upd_comm = new NpgsqlCommand("CREATE INDEX s_notar234_ind2 ON s_notar234 USING btree(abs_short_f_name, io_type) WHERE io_type = 0", conn);
                                        upd_comm.CommandTimeout = db_update_command_timout_sec;
                                        upd_comm.ExecuteNonQuery();

                                        // The matching index for io_type = 1, keyed by
                                        // smev_client_id.
                                        upd_comm = new NpgsqlCommand("CREATE INDEX s_notar234_ind4 ON s_notar234  USING btree(smev_client_id, io_type ASC NULLS LAST) WHERE io_type = 1", conn);
                                        upd_comm.CommandTimeout = db_update_command_timout_sec;
                                        upd_comm.ExecuteNonQuery();
                                    }

                                    // This line marks every version up to
                                    // TrGlobal.VersionSvkDbNumber as applied. A higher required
                                    // version therefore needs its own block above, or its steps
                                    // would be marked done without running.
                                    new NpgsqlCommand("UPDATE rfindexes SET db_version_svk=" + TrGlobal.VersionSvkDbNumber.ToString(), conn).ExecuteNonQuery();
                                    new REventTraceDisk("Обновление БД до версии: " + TrGlobal.VersionSvkDbNumber.ToString());
                                    new NpgsqlCommand("COMMIT", conn).ExecuteNonQuery();
                                    new REventTraceDisk("База данных обновлена до версии " + TrGlobal.VersionSvkDbNumber.ToString());
                                    // ret_val becomes true only after COMMIT has succeeded.
                                    ret_val = true;
                                }
                                catch (Exception upd_exc)
                                {
                                    // The error goes only to the disk trace. ret_val stays false,
                                    // and no REvent is written for it.
                                    new REventTraceDisk("Ошибка обновления до версии " + TrGlobal.VersionSvkDbNumber.ToString() + ": " + upd_exc.Message);
                                }
                            }
                            else
                            {
                                //Error log
                                REvent lr = new REvent(ELogLevel.UA_LOG_WARN, ELogType.UA_LOGT_SYSTEM, "Ошибка подключения к БД - версия БД (" + num_version_main.ToString() + ") не обновлена для работы с службой RCollector!",
                                                    "");
                                // Versions below 14 are only reported here. Outside the service
                                // build, check_connection migrates those below 13.
                                if (!write_information)
                                {
                                    lr.disable_db_logging();
                                }
                                lr.log();
                            }
                        }
				    }
                }
				else
				{
				    //Error log
                    REvent lr = new REvent(ELogLevel.UA_LOG_WARN, ELogType.UA_LOGT_USER, "Версия базы данных RexFly(" + _db_conf.get_short_str() + ") не совместима для данной программы.", 
										                        "Версия базы данных RexFly(" + _db_conf.get_short_str() + ") не совместима для данной программы.\r\n"
									                            +"База данных - '"+_db_conf.get_trace_str()+"'\r\n"
                                                                + "Требуемая версия БД rexfly - '" + TrGlobal.VersionRexFlyDbNumber.ToString() + "'\r\n"
									                            + "Текущая версия БД rexfly - '" + num_version.ToString() + "'");
                    if (!write_information)
                    {
                        lr.disable_db_logging();
                    }
                    lr.log();
                    ret_val = false;
				}
				
				//Продолжить
			}
			catch(Npgsql.NpgsqlException pe1)
			{
				//Error log
                string npgsql_err_str = sql_utils.get_err_string_by_npgsql_exc(pe1);

                // As in check_connection, logical_error keeps its value here: false if the open or
                // first query failed, true if a later step failed.
                REvent lr = new REvent(ELogLevel.UA_LOG_WARN, ELogType.UA_LOGT_USER, "Ошибка подключения к базе данных [" + npgsql_err_str + "] (" + _db_conf.get_short_str() + ")",
												    "Ошибка подключения к базе данных -" + npgsql_err_str + "\r\n"
                                                    + "База данных - '" + _db_conf.get_trace_str() + "'\r\n"
                                                    + "Текст исключения - '" + pe1.Message + "'");
                if (!write_information)
                {
                    lr.disable_db_logging();
                }
                lr.log();
                ret_val = false;

				//Продолжить
				
			}
			catch(Exception pe1)
			{
                REvent lr = new REvent(ELogLevel.UA_LOG_WARN, ELogType.UA_LOGT_USER, "Ошибка подключения к базе данных (" + _db_conf.get_short_str() + ")",
                                                    "База данных - '" + _db_conf.get_trace_str() + "'\r\n"
                                                    + "Текст исключения - '" + pe1.Message + "'");
                    if (!write_information)
                    {
                        lr.disable_db_logging();
                    }
                    lr.log();
                    ret_val = false;
                
				
			}
			finally
			{
                // The connection opened for the check is closed on every path, including after a
                // failed migration.
                if (conn != null)
                {
                    conn.Close();
                }
			}
            return ret_val;
        }//check_connection
        
        
        /// <summary>
        /// Returns last_value of the sequence without advancing it, or 0 when not connected. The
        /// name is quoted as a single identifier, so it is case-sensitive and cannot carry a schema
        /// prefix; set_seq_val and get_seq_and_incr parse it as regclass instead.
        /// </summary>
        public long get_seq_val(string s_name, bool connection_safe = true)
        {
            long lres = 0;
            if (!now_connected)
            {
                return 0;
            }
            string qs = "";
            try
            {
                qs = "select last_value FROM  \"" + s_name.Replace("\"", "\"\"") + "\"";
                NpgsqlCommand c_exec = new NpgsqlCommand(qs, p_connect);
                lres = (Int64)c_exec.ExecuteScalar();
            }
            catch (Exception pe1)
            {
                // Broken-connection errors are retried. Up to reconnect_count (10) times, two
                // seconds apart, the connection is reopened from db_config. On the first success
                // the call runs once more with connection_safe false, so a second failure is
                // thrown rather than retried. If no reopen succeeds, about 20 seconds pass before
                // the method disconnects and throws.
                if (connection_safe)
                {
                    if (check_exc_timeout(pe1))
                    {
                        int ret_counter = reconnect_count;

                        while (ret_counter-- > 0)
                        {
                            // The pause comes before each attempt, so even the first reopen waits
                            // two seconds.
                            System.Threading.Thread.Sleep(2000);

                            // Without a stored db_config no reopen is tried, but the loop still
                            // sleeps through every attempt before giving up.
                            if (db_config != null)
                            {
                                if (p_connect != null)
                                {
                                    p_connect.Close();
                                    p_connect = null;
                                }

                                bool is_ok = true;
                                try
                                {
                                    string conn_str = db_config.get_connection_string(false);

                                    

                                    p_connect = new NpgsqlConnection(conn_str);
                                    // The reopened connection does not repeat the
                                    // statement_timeout SET or the standard_conforming_strings
                                    // check that connect performs.
                                    p_connect.Open();
                                }
                                catch (Exception conn_exp)
                                {
                                    p_connect.Close();
                                    p_connect = null;
                                    is_ok = false;
                                }

                                if (is_ok)
                                {
                                    //Привинтились - исполняем запрос заново 
                                    return get_seq_val(s_name, false);
                                }
                            }
                        }
                    }
                }

                // Reached on any error that check_exc_timeout does not recognise, on a failed
                // retry, or when every reopen attempt has failed.
                disconnect();
                throw new RexDbQueryException(qs, this, pe1);
            }
            return lres;
        }//get_seq_val

        
        /// <summary>
        /// Рестарт точки последовательности 
        /// </summary>
        public void restart_seq_val(string s_name, int new_val, bool connection_safe = true)
		{
			// Returns silently when not connected. RESTART WITH n makes the next nextval return n
			// itself: restarting at 5 gives 5, while set_seq_val with 5 gives 6.
			if(!now_connected)
			{
				return;
			}
			
			string lstr="";
			try
			{
			lstr="ALTER SEQUENCE  \""+s_name.Replace("\"", "\"\"")+"\" RESTART WITH "+new_val.ToString();
            NpgsqlCommand c_exec = new NpgsqlCommand(lstr, p_connect);
            c_exec.ExecuteScalar();
            }
			catch(Exception pe1)
			{
                // Uses the same reconnect-and-retry path as get_seq_val. After a successful retry
                // it returns without throwing.
                if (connection_safe)
                {
                    if (check_exc_timeout(pe1))
                    {
                        int ret_counter = reconnect_count;

                        while (ret_counter-- > 0)
                        {
                            System.Threading.Thread.Sleep(2000);

                            if (db_config != null)
                            {
                                if (p_connect != null)
                                {
                                    p_connect.Close();
                                    p_connect = null;
                                }

                                bool is_ok = true;
                                try
                                {
                                    string conn_str = db_config.get_connection_string(false);
                                    p_connect = new NpgsqlConnection(conn_str);
                                    p_connect.Open();
                                }
                                catch (Exception conn_exp)
                                {
                                    p_connect.Close();
                                    p_connect = null;
                                    is_ok = false;
                                }

                                if (is_ok)
                                {
                                    //Привинтились - исполняем запрос заново 
                                    restart_seq_val(s_name, new_val, false);
                                    return;
                                }
                            }
                        }
                    }
                }

                disconnect();
				throw new RexDbQueryException(lstr,this,pe1);
			}
            return;
        }//restart_seq_val

        /// <summary>
        /// Установить точку последовательности
        /// </summary>
        public void set_seq_val(string s_name, long val, bool connetion_safe = true)
        {
            // setval marks the sequence as called, so after set_seq_val(name, 5) the next
            // get_seq_and_incr returns 6. The name goes in as a regclass literal with single
            // quotes doubled, so unquoted names follow PostgreSQL case folding and may include a
            // schema prefix.
            if (!now_connected)
            {
                return;
            }

            string lstr = "";

            try
            {
                lstr = "select setval( '" + s_name.Replace("'", "''") + "'::regclass," + val.ToString() + ")";
                NpgsqlCommand c_exec = new NpgsqlCommand(lstr, p_connect);
                c_exec.CommandTimeout = use_db_command_timeout;
                c_exec.ExecuteNonQuery();
            }
            catch (Exception pe1)
            {
                // Uses the same reconnect-and-retry path as get_seq_val. A failed retry
                // disconnects and throws.
                if (connetion_safe)
                {
                    if (check_exc_timeout(pe1))
                    {
                        int ret_counter = reconnect_count;

                        while (ret_counter-- > 0)
                        {
                            System.Threading.Thread.Sleep(2000);

                            if (db_config != null)
                            {
                                if (p_connect != null)
                                {
                                    p_connect.Close();
                                    p_connect = null;
                                }

                                bool is_ok = true;
                                try
                                {
                                    string conn_str = db_config.get_connection_string(false);
                                    p_connect = new NpgsqlConnection(conn_str);
                                    p_connect.Open();
                                }
                                catch (Exception conn_exp)
                                {
                                    p_connect.Close();
                                    p_connect = null;
                                    is_ok = false;
                                }

                                if (is_ok)
                                {
                                    //Привинтились - исполняем запрос заново 
                                    set_seq_val(s_name, val, false);
                                    return;
                                }
                            }
                        }
                    }
                }



                disconnect();
                throw new RexDbQueryException(lstr, this, pe1);
            }

        }//set_seq_val (no safe)

        /// <summary>
        /// Получить состояние счетчика транзакции 
        /// </summary>
        /// <returns></returns>
        public long get_seq_and_incr(string s_name, bool connetion_safe = true)
		{
			// Advances the sequence with nextval and returns the new value, or returns 0 without
			// touching the database when not connected. The round trip through UInt64 and back to
			// long returns the same number.
			UInt64 lres=0;
			if(!now_connected)
			{
                return 0;
			}
			
			string lstr="";
			
			try
			{
				
				lstr="select nextval( '"+s_name.Replace("'", "''")+"'::regclass) as x";
                NpgsqlCommand c_exec = new NpgsqlCommand(lstr, p_connect);
                c_exec.CommandTimeout = use_db_command_timeout;
                lres = (UInt64)(Int64)c_exec.ExecuteScalar();
			}
			catch(Exception pe1)
			{
                // Uses the same reconnect-and-retry path as get_seq_val. The retried nextval
                // advances the sequence again, so the value returned is the one taken by the
                // successful call.
                if (connetion_safe)
                {
                    if (check_exc_timeout(pe1))
                    {
                        int ret_counter = reconnect_count;

                        while (ret_counter-- > 0)
                        {
                            System.Threading.Thread.Sleep(2000);

                            if (db_config != null)
                            {
                                if (p_connect != null)
                                {
                                    p_connect.Close();
                                    p_connect = null;
                                }

                                bool is_ok = true;
                                try
                                {
                                    string conn_str = db_config.get_connection_string(false);

                                    

                                    p_connect = new NpgsqlConnection(conn_str);
                                    p_connect.Open();
                                }
                                catch (Exception conn_exp)
                                {
                                    p_connect.Close();
                                    p_connect = null;
                                    is_ok = false;
                                }

                                if (is_ok)
                                {
                                    //Привинтились - исполняем запрос заново 
                                    return get_seq_and_incr(s_name, false);
                                }
                            }
                        }
                    }
                }



                disconnect();
                throw new RexDbQueryException(lstr, this, pe1);
			}
            
			return (long)lres;
        }//get_seq_and_incr

        /// <summary>
        /// A static counterpart for callers that hold their own connection, such as the migrations
        /// in check_connection. There is no now_connected check and no retry, so any error goes
        /// straight to the caller.
        /// </summary>
        public static long get_seq_and_incr_s(string s_name, NpgsqlConnection p_connect)
        {
            
            NpgsqlCommand c_exec = new NpgsqlCommand("select nextval( '" + s_name.Replace("'", "''") + "'::regclass) as x", p_connect);
            c_exec.CommandTimeout = use_db_command_timeout;
            long lres = (Int64)c_exec.ExecuteScalar();
            return lres;
        }//get_seq_and_incr_s

        /// <summary>
        /// Reads last_value with the same identifier quoting as get_seq_val and sets no timeout;
        /// like get_seq_and_incr_s, it has no retry.
        /// </summary>
        public static long get_seq_val_s(string s_name, NpgsqlConnection p_connect)
        {
            NpgsqlCommand c_exec = new NpgsqlCommand("select last_value FROM  \""+s_name.Replace("\"", "\"\"")+"\"", p_connect);
            return (Int64)c_exec.ExecuteScalar();
        }//get_seq_val_s
		
		
		/// <summary>
		/// Runs a parameterised query and hands back an open reader. Every value is bound as
		/// varchar under the names param01 to param09, then param10 and up, so the SQL must refer
		/// to them by those names. For example, three values bind as param01, param02 and param03.
		/// The method throws RexDbException when not connected.
		/// </summary>
		public bool do_exec_query_par(string strsql, string[] parameters, out NpgsqlDataReader out_r,bool reset_if_fail=true, bool connection_safe = true)
        {
            out_r = null;
			
			if(!now_connected)
			{
                throw new RexDbException(true, "Запрос не выполнен, так как нет соединения с БД",
					                            "Запрос не выполнен, так как нет соединения с БД. Текст запроса: " + strsql);
            }
			
			
			
			try
			{
                NpgsqlCommand c_exec = new NpgsqlCommand(strsql, p_connect);
                c_exec.CommandTimeout = use_db_command_timeout;
                for (int i = 0; i < parameters.Length; i++)
                {
                    string p_name;
                    // Indexes 0 to 8 get a leading zero (param01 to param09). From index 9 on, the
                    // number already has two digits (param10).
                    if (i >= 9)
                    {
                        p_name = "param" + (i + 1).ToString();
                    }
                    else
                    {
                        p_name = "param0" + (i + 1).ToString();
                    }

                    c_exec.Parameters.Add(new NpgsqlParameter(p_name, NpgsqlDbType.Varchar));
                    c_exec.Parameters[i].Value = parameters[i];
                }
				
				// The reader stays open on p_connect, and the caller must close it before the next
				// command on this connection.
				out_r = c_exec.ExecuteReader(System.Data.CommandBehavior.Default);
			}
			catch(Exception pe1)
			{
                // Uses the same reconnect-and-retry path as get_seq_val. The retried call sets
                // out_r again.
                if (connection_safe)
                {
                    if (check_exc_timeout(pe1))
                    {
                        //Один из отработанных эксепшенов - закрыть ресурс
                        if (out_r != null)
                        {
                            out_r.Close();
                        }
                        
                        int ret_counter = reconnect_count;

                        while (ret_counter-- > 0)
                        {
                            System.Threading.Thread.Sleep(2000);

                            if (db_config != null)
                            {
                                if (p_connect != null)
                                {
                                    p_connect.Close();
                                    p_connect = null;
                                }

                                bool is_ok = true;
                                try
                                {
                                    string conn_str = db_config.get_connection_string(false);

                                    
                               
                                    p_connect = new NpgsqlConnection(conn_str);
                                    p_connect.Open();
                                }
                                catch (Exception conn_exp)
                                {
                                    p_connect.Close();
                                    p_connect = null;
                                    is_ok = false;
                                }

                                if (is_ok)
                                {
                                    //Привинтились - исполняем запрос заново 
                                    return do_exec_query_par(strsql, parameters, out out_r, reset_if_fail, false);
                                }
                            }
                        }
                    }
                }




				// Unlike do_command_query, this path disconnects whatever reset_if_fail says.
				disconnect();
				throw new RexDbQueryException(strsql,this,pe1);
			}
			return true;
		}//do_exec_query_par

        /// <summary>
        /// Получить серверное время UTC
        /// </summary>
        public DateTime get_current_utc_serv_time()
        {
            // Reads the server clock converted to UTC through do_exec_query, so it needs an open
            // connection and shares that method's retry behaviour.
            NpgsqlDataReader et = null;
            do_exec_query("SELECT CURRENT_TIMESTAMP AT TIME ZONE 'UTC' as t1", out et);

            DateTime dt_res = DateTime.MinValue;

            if (et.Read())
            {
                dt_res=(DateTime)et["t1"];
            }
            et.Close();

            // No row, or a value equal to DateTime.MinValue, is reported as a RexDbException; the
            // reader has already been closed at that point.
            if (dt_res == DateTime.MinValue)
            {
                throw new RexDbException(true, "Ошибка получения серверного времени UTC",
                                            "Ошибка получения серверного времени UTC");
            }
            
            return dt_res;
        }//get_current_utc_serv_time
		
		/// <summary>
		/// Выполнить выборку 
		/// </summary>
		/// <param name="strsql"></param>
		/// <param name="out_r"></param>
		/// <returns></returns>
		public bool do_exec_query(string strsql, out NpgsqlDataReader out_r, bool reset_if_fail = true, bool connection_safe = true)
		{
			// Runs a query with the 40-second command timeout, returns an open reader in out_r and
			// returns true. Every failure either retries or throws, so the method never returns
			// false.
			out_r=null;
			
			if(!now_connected)
			{
                throw new RexDbException(true, "Запрос не выполнен, так как нет соединения с БД",
					                            "Запрос не выполнен, так как нет соединения с БД. Текст запроса: " + strsql);
            }
			
			
			
			try
			{
                NpgsqlCommand c_exec = new NpgsqlCommand(strsql, p_connect);
                c_exec.CommandTimeout = use_db_command_timeout;

                out_r = c_exec.ExecuteReader(System.Data.CommandBehavior.Default);
			}
			catch(Exception pe1)
			{
                // Uses the same reconnect-and-retry path as get_seq_val. On success the reader
                // comes from the retried call.
                if (connection_safe)
                {
                    if (check_exc_timeout(pe1))
                    {
                        //Один из отработанных эксепшенов - закрыть ресурс
                        if (out_r != null)
                        {
                            out_r.Close();
                        }
                        
                        int ret_counter = reconnect_count;

                        while (ret_counter-- > 0)
                        {
                            System.Threading.Thread.Sleep(2000);

                            if (db_config != null)
                            {
                                if (p_connect != null)
                                {
                                    p_connect.Close();
                                    p_connect = null;
                                }

                                bool is_ok = true;
                                try
                                {
                                    string conn_str = db_config.get_connection_string(false);

                                    

                                    p_connect = new NpgsqlConnection(conn_str);
                                    p_connect.Open();
                                }
                                catch (Exception conn_exp)
                                {
                                    p_connect.Close();
                                    p_connect = null;
                                    is_ok = false;
                                }

                                if (is_ok)
                                {
                                    //Привинтились - исполняем запрос заново 
                                    return do_exec_query(strsql, out out_r, reset_if_fail, false);
                                }
                            }
                        }
                    }
                }


                // The disconnect happens whatever reset_if_fail says; only do_command_query lets
                // that flag keep the connection.
                disconnect();
                
				throw new RexDbQueryException(strsql,this,pe1);
			}
            
            return true;
		}//do_exec_query
		
				
		/// <summary>
		/// Returns the first column of the first row unboxed as a 16-bit integer, or 0 when there
		/// is no row or the value is NULL. The SQL type must be smallint. An integer or bigint
		/// result throws InvalidCastException, which is not a broken-connection error, so the
		/// method disconnects and throws. No CommandTimeout is set.
		/// </summary>
		public short do_scalar_query_short(string q_str,bool reset_if_fail = true, bool connection_safe = true)
		{
			short lres=0;
			
			if(!now_connected)
			{
				throw new RexDbException(true, "Запрос не выполнен, так как нет соединения с БД",
					                            "Запрос не выполнен, так как нет соединения с БД. Текст запроса: " + q_str);
			}
			
			try
			{
                NpgsqlCommand c_comm = new NpgsqlCommand(q_str, p_connect);
                object res = (object)c_comm.ExecuteScalar();
				if(res!=null)
				{
					if(res!=DBNull.Value)
					{
						
						lres =(System.Int16)res;
					}
				}
				
			}
			catch(Exception pe1)
			{
                // Uses the same reconnect-and-retry path as get_seq_val.
                if (connection_safe)
                {
                    if (check_exc_timeout(pe1))
                    {
                        //Второй параметр - заставляет отрабатывать реальные исключения
                        int ret_counter = reconnect_count;

                        while (ret_counter-- > 0)
                        {
                            System.Threading.Thread.Sleep(2000);

                            if (db_config != null)
                            {
                                if (p_connect != null)
                                {
                                    p_connect.Close();
                                    p_connect = null;
                                }

                                bool is_ok = true;
                                try
                                {
                                    string conn_str = db_config.get_connection_string(false);

                                    

                                    p_connect = new NpgsqlConnection(conn_str);
                                    p_connect.Open();
                                }
                                catch (Exception conn_exp)
                                {
                                    p_connect.Close();
                                    p_connect = null;
                                    is_ok = false;
                                }

                                if (is_ok)
                                {
                                    //Привинтились - исполняем запрос заново 
                                    return do_scalar_query_short(q_str, reset_if_fail, false);
                                }
                            }
                        }
                    }
                }

                disconnect();
				throw new RexDbQueryException(q_str,this,pe1);
				
			}
			return lres;
		}//do_scalar_query_short
		
		/// <summary>
		/// Выполнить скалярный запрос
		/// </summary>
		/// <param name="q_str"></param>
		/// <returns></returns>
		public int do_scalar_query_int(string q_str, bool reset_if_fail = true, bool connection_safe = true)
		{
			// Works like do_scalar_query_short for a 32-bit result, so the query must return
			// integer. count(*) returns bigint and belongs in do_scalar_query.
			int lres=0;
			
			if(!now_connected)
			{
                throw new RexDbException(true, "Запрос не выполнен, так как нет соединения с БД",
					                            "Запрос не выполнен, так как нет соединения с БД. Текст запроса: " + q_str);
            }
			
			try
			{
                NpgsqlCommand c_comm = new NpgsqlCommand(q_str, p_connect);
                object res = (object)c_comm.ExecuteScalar();
				if(res!=null)
				{
					if(res!=DBNull.Value)
					{
						
						lres =(System.Int32)res;
					}
				}
				
			}
			catch(Exception pe1)
			{
                // Uses the same reconnect-and-retry path as get_seq_val; the failure path
                // disconnects regardless of reset_if_fail.
                if (connection_safe)
                {
                    if (check_exc_timeout(pe1))
                    {
                        //Второй параметр - заставляет отрабатывать реальные исключения
                        int ret_counter = reconnect_count;

                        while (ret_counter-- > 0)
                        {
                            System.Threading.Thread.Sleep(2000);

                            if (db_config != null)
                            {
                                if (p_connect != null)
                                {
                                    p_connect.Close();
                                    p_connect = null;
                                }

                                bool is_ok = true;
                                try
                                {
                                    string conn_str = db_config.get_connection_string(false);

                                    

                                    p_connect = new NpgsqlConnection(conn_str);
                                    p_connect.Open();
                                }
                                catch (Exception conn_exp)
                                {
                                    p_connect.Close();
                                    p_connect = null;
                                    is_ok = false;
                                }

                                if (is_ok)
                                {
                                    //Привинтились - исполняем запрос заново 
                                    return do_scalar_query_int(q_str, reset_if_fail, false);
                                }
                            }
                        }
                    }
                }

                disconnect();
				throw new RexDbQueryException(q_str,this,pe1);
				
			}
			return lres;
		}//do_scalar_query_int

		/// <summary>
		/// Выполнить скалярный запрос
		/// </summary>
		/// <param name="q_str"></param>
		/// <returns></returns>
		public long do_scalar_query(string q_str, bool reset_if_fail = true, bool connection_safe = true)
		{
			// Expects a bigint result, such as count(*) or nextval. A smaller integer type fails
			// the unboxing cast and is thrown as RexDbQueryException after disconnecting. NULL or
			// no row gives 0.
			Int64 lres=0;
			
			if(!now_connected)
			{
                throw new RexDbException(true, "Запрос не выполнен, так как нет соединения с БД",
					                            "Запрос не выполнен, так как нет соединения с БД. Текст запроса: " + q_str);
            }
			
			try
			{
                
                NpgsqlCommand c_comm = new NpgsqlCommand(q_str, p_connect);
                object res = (object)c_comm.ExecuteScalar();
				if(res!=null)
				{
					if(res!=DBNull.Value)
					{
						
						lres =(Int64)res;
					}
				}
				
			}
			catch(Exception pe1)
			{
                // Uses the same reconnect-and-retry path as get_seq_val.
                if (connection_safe)
                {
                    if (check_exc_timeout(pe1))
                    {
                        //Второй параметр - заставляет отрабатывать реальные исключения
                        int ret_counter = reconnect_count;

                        while (ret_counter-- > 0)
                        {
                            System.Threading.Thread.Sleep(2000);

                            if (db_config != null)
                            {
                                if (p_connect != null)
                                {
                                    p_connect.Close();
                                    p_connect = null;
                                }

                                bool is_ok = true;
                                try
                                {
                                    string conn_str = db_config.get_connection_string(false);

                                    
                                   
                                    p_connect = new NpgsqlConnection(conn_str);
                                    p_connect.Open();
                                }
                                catch (Exception conn_exp)
                                {
                                    p_connect.Close();
                                    p_connect = null;
                                    is_ok = false;
                                }

                                if (is_ok)
                                {
                                    //Привинтились - исполняем запрос заново 
                                    return do_scalar_query(q_str, reset_if_fail, false);
                                }
                            }
                        }
                    }
                }
                
                disconnect();
				throw new RexDbQueryException(q_str,this,pe1);
				
			}
			return lres;
		}//do_scalar_query
		
		
		/// <summary>
		/// Runs a parameterised command with the same param01-style varchar binding as
		/// do_exec_query_par and returns the row count reported by ExecuteNonQuery. It throws
		/// RexDbException when not connected.
		/// </summary>
		public long do_command_query_par(string q_str, string[] parameters,bool reset_if_fail = true, bool connection_safe = true)
		{
			Int64 lres=0;
			
			if(!now_connected)
			{
                throw new RexDbException(true, "Запрос не выполнен, так как нет соединения с БД",
					                            "Запрос не выполнен, так как нет соединения с БД. Текст запроса: " + q_str);
            }
			
			try
			{
                NpgsqlCommand c_comm = new NpgsqlCommand(q_str, p_connect);
                c_comm.CommandTimeout = use_db_command_timeout;
                for (int i = 0; i < parameters.Length; i++)
                {
                    string p_name;
                    if (i >= 9)
                    {
                        p_name = "param" + (i + 1).ToString();
                    }
                    else
                    {
                        p_name = "param0" + (i + 1).ToString();
                    }

                    c_comm.Parameters.Add(new NpgsqlParameter(p_name, NpgsqlDbType.Varchar));
                    c_comm.Parameters[i].Value = parameters[i];
                }
				lres=(Int64)c_comm.ExecuteNonQuery();
				
			}
			catch(Exception pe1)
			{
                // Uses the same reconnect-and-retry path as get_seq_val. A command that had
                // already run before the connection broke is sent again.
                if (connection_safe)
                {
                    if (check_exc_timeout(pe1))
                    {
                        //Второй параметр - заставляет отрабатывать реальные исключения
                        int ret_counter = reconnect_count;

                        while (ret_counter-- > 0)
                        {
                            System.Threading.Thread.Sleep(2000);

                            if (db_config != null)
                            {
                                if (p_connect != null)
                                {
                                    p_connect.Close();
                                    p_connect = null;
                                }

                                bool is_ok = true;
                                try
                                {
                                    string conn_str = db_config.get_connection_string(false);

                                    

                                    p_connect = new NpgsqlConnection(conn_str);
                                    p_connect.Open();
                                }
                                catch (Exception conn_exp)
                                {
                                    p_connect.Close();
                                    p_connect = null;
                                    is_ok = false;
                                }

                                if (is_ok)
                                {
                                    //Привинтились - исполняем запрос заново 
                                    return do_command_query_par(q_str, parameters, reset_if_fail, false);
                                }
                            }
                        }
                    }
                }

                disconnect();
				throw new RexDbQueryException(q_str,this,pe1);
				
			}
			return lres;
		}//do_command_query_par

		/// <summary>
		/// Выполнить командный запрос
		/// </summary>
		/// <param name="q_str"></param>
		/// <returns></returns>
		public long do_command_query(string q_str,bool reset_if_fail = true, bool connection_safe = true)
		{
			// Runs a command with the 40-second timeout and returns the row count reported by
			// ExecuteNonQuery. It is the only helper here that keeps the connection on failure
			// when reset_if_fail is false, which create_empty_db, delete_empty_db and connect rely
			// on.
			Int64 lres=0;
			
			if(!now_connected)
			{
                throw new RexDbException(true, "Запрос не выполнен, так как нет соединения с БД",
					                            "Запрос не выполнен, так как нет соединения с БД. Текст запроса: " + q_str);
            }
			
			try
			{
                NpgsqlCommand c_exec = new NpgsqlCommand(q_str, p_connect);
                c_exec.CommandTimeout = use_db_command_timeout;
                lres = (Int64)c_exec.ExecuteNonQuery();
				
			}
			catch(Exception pe1)
			{
                // Uses the same reconnect-and-retry path as get_seq_val. After a reconnect, a
                // transaction opened with BEGIN on the old connection is no longer in effect for
                // the retried command.
                if (connection_safe)
                {
                    if (check_exc_timeout(pe1))
                    {
                        //Второй параметр - заставляет отрабатывать реальные исключения
                        int ret_counter = reconnect_count;

                        while (ret_counter-- > 0)
                        {
                            System.Threading.Thread.Sleep(2000);

                            if (db_config != null)
                            {
                                if (p_connect != null)
                                {
                                    p_connect.Close();
                                    p_connect = null;
                                }

                                bool is_ok = true;
                                try
                                {
                                    string conn_str = db_config.get_connection_string(false);

                                    

                                    p_connect = new NpgsqlConnection(conn_str);
                                    p_connect.Open();
                                }
                                catch (Exception conn_exp)
                                {
                                    p_connect.Close();
                                    p_connect = null;
                                    is_ok = false;
                                }

                                if (is_ok)
                                {
                                    //Привинтились - исполняем запрос заново 
                                    return do_command_query(q_str, reset_if_fail, false);
                                }
                            }
                        }
                    }
                }


                // With reset_if_fail false the error is still thrown, but p_connect and
                // now_connected stay as they were.
                if (reset_if_fail)
                {
                    disconnect();
                }

				throw new RexDbQueryException(q_str,this,pe1);
				
				
			}
			return lres;
		} //do_command_query
		
		
		
		/// <summary>
		/// Начало транзакции поиска
		/// </summary>
		/// <param name="is_exsplicit"></param>
		/// <returns></returns>
        public NpgsqlTransaction begin_transaction(bool is_exsplicit = false)
        {
            // Opens a transaction on p_connect: Serializable when is_exsplicit is true, otherwise
            // the provider's default level. There is no now_connected check; a null p_connect
            // throws inside the try and is reported as RexDbQueryException after disconnect.
            NpgsqlTransaction ltr = null;
			try
			{
                if (is_exsplicit)
                {
                    ltr = p_connect.BeginTransaction(System.Data.IsolationLevel.Serializable);
                }
                else
                {
                    ltr = p_connect.BeginTransaction();
                }
			}
			catch(Exception pe1)
			{
                disconnect();
				throw new RexDbQueryException("Can-not start the transaction...",this,pe1);
			}
			
            return ltr;
		}//begin_transaction
		
		
		/// <summary>
		/// Коммит транзакции
		/// </summary>
        public void commit_transaction(NpgsqlTransaction tr)
        {
            // A failed commit disconnects and throws, so the caller cannot retry the commit on the
            // same transaction.
            try
            {
                tr.Commit();
            }
            catch (Exception pe1)
            {
                disconnect();
                throw new RexDbQueryException("Can-not COMMIT the transaction...", this, pe1);
            }
        }
		
		/// <summary>
		/// Откат транзакции
		/// </summary>
		/// <param name="tr"></param>
        public void rollback_transaction(NpgsqlTransaction tr, bool suspend_errors = false)
        {
            // With suspend_errors true, a failed rollback still disconnects but is not thrown.
            // This lets cleanup code call it inside its own catch without replacing the original
            // exception.
            try
            {
                tr.Rollback();
            }
            catch (Exception pe1)
            {
                disconnect();
                if (!suspend_errors)
                {
                    throw new RexDbQueryException("Can-not ROLLBACK the transaction...", this, pe1);
                }
            }
        }
		
		/// <summary>
		/// Returns true only when connected and reference_hash equals primary_state. After
		/// connect(..., 7), is_connected(7) is true and is_connected(8) is false, so a caller
		/// holding a state value from another connect sees false.
		/// </summary>
		public bool is_connected(ulong reference_hash)
		{
			if(now_connected)
            {
                if (reference_hash == primary_state)
                {
                    return true;
                }
                else
                {
                    return false;
                }
			}
			
			return false;
		}//is_connected
		
		
		/// <summary>
		/// Новая функция проверки исключений таймаута и разрыва соединения
		/// </summary>
		/// <param name="pe1"></param>
		/// <returns></returns>
        public bool check_exc_timeout(Exception pe1)
        {
            // Treats an exception as a broken connection purely by its message text, ignoring
            // case: either the English phrase or the localised Windows socket message. Timeouts
            // and all other errors return false and are not retried. Only the top exception's
            // Message is checked, not its inner exceptions.
            if (pe1.Message.IndexOf("connection is broken", 0, StringComparison.InvariantCultureIgnoreCase) > -1 ||
                pe1.Message.IndexOf("Удаленный хост принудительно разорвал существующее подключение", 0, StringComparison.InvariantCultureIgnoreCase) > -1)
            {
                return true;
            }

            return false;
        }//check_exc_timeout

        


		//Состояние подключения
		protected bool now_connected;

		//Количество попыток переподключения
        protected static int reconnect_count = 10;
		
		//Общий главный счетчик состояний базы данных
		protected int db_conn_state;



        //Счетчик состояний базы данных, при каждом обращении к
        //базе данных изменяется этот счетчик, он совпадает
        //с счетчиком TrGlobal когда в БД записывается новое сообщение
        protected UInt64 primary_state;
		
        /// <summary>
        /// Set only by a successful connect or connect_no_vs, and kept after disconnect. The retry
        /// loops, create_empty_db and create_new_db read it.
        /// </summary>
        private RPsDbConfig db_config;

        /// <summary>
        /// The single live connection. The retry loops replace it in place, and disconnect closes
        /// it and sets it to null.
        /// </summary>
        private Npgsql.NpgsqlConnection p_connect;


        /// <summary>
        /// Applied as CommandTimeout in seconds by do_exec_query, do_exec_query_par,
        /// do_command_query, do_command_query_par, set_seq_val, get_seq_and_incr,
        /// get_seq_and_incr_s and the version reads in connect and check_connection. The scalar
        /// helpers, get_seq_val, restart_seq_val and check_connection_srv leave the provider
        /// default in place.
        /// </summary>
        public const int use_db_command_timeout = 40;//Такой мелкий, чтобы от зависаний сибаких запросов защищаться (в сек)

        /// <summary>
        /// Used only for the slower migration commands in check_connection_srv, allowing 180
        /// seconds per command.
        /// </summary>
        public const int db_update_command_timout_sec = 180;//Таймаут исполнения операций по обновлению базы данных 

	}//PsDb
}//ixvobex
