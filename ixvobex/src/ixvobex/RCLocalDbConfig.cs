/*
 * Reads and writes settings kept in the s_options table, one row per numeric opt_id: on/off
 * switches in the flag_val column and serialized XML configurations in opt_val. The getters that
 * query run a SELECT through PsDb.do_exec_query, read only the first returned row and close the
 * reader. They then build a config object from the XML, or use its parameterless constructor when
 * the row is missing, NULL or empty; many also catch XmlException, log it through REvent and
 * return that default. The XML setters pass get_xml output in place of :param01 through
 * do_command_query_par, most of them choosing UPDATE or INSERT from a COUNT query. Instance
 * methods share the connection given to the constructor, and the last values read stay in the
 * public flags and protected XML fields.
 */
using Npgsql;
using System;
using System.IO.Compression;
using System.Xml;
using ZstdSharp.Unsafe;

namespace ixvobex
{
    /// <summary>
    /// Интерфейс к особым параметрам, которые хранятся не на файле конфигурации,
    /// а в базе данных, так как требуют быстрого изменения на ходу, без перезапуска сервиса/программы
    /// Да и изменений будет, видимо, много
    /// Класс удобен тем, что может быть расширен для разных вариантов/реализции агента
    /// </summary>
    class RCLocalDbConfig
    {
        /// <summary>
        /// Set only by the constructor; instance methods call it directly, so an instance built
        /// with a null connection fails on its first query.
        /// </summary>
        protected PsDb db_conn = null;

        /// <summary>
        /// Cached copy of flag row opt_id 3. It changes only when get_is_inrules_active or an
        /// inrules setter runs, so it can differ from the database if the row is changed elsewhere.
        /// </summary>
        public bool InRulesActive = false;
        /// <summary>
        /// Cached copy of flag row opt_id 4, kept in step the same way as InRulesActive by
        /// get_is_outrules_active and the outrules setters.
        /// </summary>
        public bool OutRulesActive = false;

        /// <summary>
        /// Static and instance-free: reports false for a null connection or when no row with opt_id
        /// 1001 exists, otherwise the first row's flag_val.
        /// </summary>
        public static bool get_smev_req_disp_evt_monitoring_on(PsDb _db_conn)
        {
            if (_db_conn == null)
                return false;


            // Stays false when the query returns no row, which is how an "off" written by the
            // matching setter reads back.
            bool is_on = false;
            NpgsqlDataReader reader = null;
            string s = "SELECT flag_val FROM s_options WHERE opt_id = " + 1001.ToString();
            _db_conn.do_exec_query(s, out reader, true, true);

            if (reader.Read())
                is_on = (bool)reader["flag_val"];

            // The reader is closed before returning so that it is not left open for the next
            // query.
            reader.Close();
            return is_on;
        }

        /// <summary>
        /// Represents "off" as the absence of row 1001 rather than a false value. Example:
        /// set(conn, true) deletes any 1001 rows and inserts one with true; set(conn, false) only
        /// deletes, and the getter then finds no row and returns false.
        /// </summary>
        public static void set_smev_req_disp_evt_monitoring_on(PsDb _db_conn, bool val)
        {
            if (_db_conn == null)
                return;

            // Deleting first removes every row with this id, so repeated "on" calls leave a single
            // row instead of piling up duplicates.
            string s = "DELETE FROM  s_options WHERE opt_id = " + 1001.ToString();
            _db_conn.do_command_query(s, true, true);

            if (val)
            {
                string s_ins = "INSERT INTO s_options(opt_id,flag_val) VALUES(" + 1001.ToString() + ",true)";
                _db_conn.do_command_query(s_ins, true, true);
            }
        }

        /// <summary>
        /// Stores the connection only; nothing is read here, so InRulesActive and OutRulesActive
        /// start false until a getter runs.
        /// </summary>
        public RCLocalDbConfig(PsDb _db_conn)
        {
            db_conn = _db_conn;
        }

        public bool get_is_outrules_active()
        {
            // Reset before the query so that a missing row reports inactive instead of keeping
            // whatever an earlier call left.
            OutRulesActive = false;
            NpgsqlDataReader reader = null;
            string s = "SELECT flag_val FROM s_options WHERE opt_id = " + 4.ToString();
            db_conn.do_exec_query(s, out reader, true, true);

            if (reader.Read())
                OutRulesActive = (bool)reader["flag_val"];

            reader.Close();
            return OutRulesActive;
        }
        /// <summary>
        /// Same pattern as get_is_outrules_active, for row 3: false when the row is absent,
        /// otherwise its flag_val, also stored in InRulesActive.
        /// </summary>
        public bool get_is_inrules_active()
        {
            InRulesActive = false;
            NpgsqlDataReader reader = null;
            string s = "SELECT flag_val FROM s_options WHERE opt_id = " + 3.ToString();
            db_conn.do_exec_query(s, out reader, true, true);

            if (reader.Read())
                InRulesActive = (bool)reader["flag_val"];

            reader.Close();
            return InRulesActive;
        }
        /// <summary>
        /// With safe_db true a RexDbException from the update is swallowed, so callers can switch
        /// off without handling database errors. The field is cleared before the query in both
        /// branches, so after a swallowed failure it reads false while the row may still hold true.
        /// </summary>
        public void set_inrules_active_off(bool safe_db = false)
        {
            if (safe_db)
            {
                try
                {

                    InRulesActive = false;
                    string s = "UPDATE s_options SET flag_val=false WHERE opt_id="+3.ToString();
                    db_conn.do_command_query(s, true, true);
                }
                catch (RexDbException dbe)
                {
                }
            }
            else
            {
                // UPDATE only: if no row with opt_id 3 exists nothing is written, and
                // get_is_inrules_active will report false anyway.
                InRulesActive = false;
                string s = "UPDATE s_options SET flag_val=false WHERE opt_id="+3.ToString();
                db_conn.do_command_query(s, true, true);
            }
        }

        /// <summary>
        /// Mirrors set_inrules_active_off for row 4 and OutRulesActive, including the cleared field
        /// after a swallowed RexDbException.
        /// </summary>
        public void set_outrules_active_off(bool safe_db = false)
        {
            if (safe_db)
            {
                try
                {
                    OutRulesActive = false;
                    string s = "UPDATE s_options SET flag_val=false WHERE opt_id="+4.ToString();
                    db_conn.do_command_query(s, true, true);
                }
                catch (RexDbException dbe)
                {
                }
            }
            else
            {

                OutRulesActive = false;
                string s = "UPDATE s_options SET flag_val=false WHERE opt_id="+4.ToString();
                db_conn.do_command_query(s, true, true);
            }

        }

        /// <summary>
        /// Sets the field first, then updates row 4. Because this is an UPDATE with no insert, a
        /// missing row leaves the database untouched: OutRulesActive then says true until
        /// get_is_outrules_active rereads it as false.
        /// </summary>
        public void set_outrules_active_on(bool add_event=false)
        {
            OutRulesActive = true;
            string s = "UPDATE s_options SET flag_val=true WHERE opt_id="+4.ToString();
            db_conn.do_command_query(s, true, true);
        }

        /// <summary>
        /// Same as set_outrules_active_on for row 3: the field becomes true, but the database
        /// changes only if that row already exists.
        /// </summary>
        public void set_inrules_active_on()
        {
            InRulesActive = true;
            string s = "UPDATE s_options SET flag_val=true WHERE opt_id="+3.ToString();
            db_conn.do_command_query(s, true, true);
        }

        /// <summary>
        /// Last SMTP notifier XML written or read by this instance; reset to "" at the start of
        /// each read.
        /// </summary>
        protected string smptnoter_xml_config = "";
        /// <summary>
        /// Despite the name, several getters (auth, p5 account map, fns311440, smev 311, fns4512,
        /// vbk181, nbki, sfr2207) use this as their read buffer. After any of them it holds that
        /// getter's XML, or "" when nothing was found.
        /// </summary>
        protected string auth_xml_config = "";
        protected string f_recoverer_xml_config = "";

        public RCFileRecovererConfig get_current_frecoverer_config()
        {
            return new RCFileRecovererConfig();
        }

        /// <summary>
        /// UPDATE-only on row 2, so the row must already exist for the new XML to be stored; the
        /// XML is cached in smptnoter_xml_config before the write.
        /// </summary>
        public void set_new_smtp_noter_config(RCSmtpNoterConfig new_conf)
        {
            smptnoter_xml_config = new_conf.get_xml();
            string cmd_st = "UPDATE s_options SET opt_val=:param01 WHERE opt_id=" + 2.ToString();
            db_conn.do_command_query_par(cmd_st, new string[]{ new_conf.get_xml() }, true, true);
        }

        /// <summary>
        /// Reads row 2. Example: a missing row or NULL opt_val leaves the buffer at "", so the
        /// default RCSmtpNoterConfig is returned instead of parsing anything.
        /// </summary>
        public RCSmtpNoterConfig get_current_smtp_noter_config()
        {
            smptnoter_xml_config = "";

            string cmd_st = "SELECT opt_val FROM s_options WHERE opt_id = " + 2.ToString();
            NpgsqlDataReader reader = null;

            db_conn.do_exec_query(cmd_st, out reader, true, true);
            if ((reader.Read() == true) && (reader["opt_val"] != DBNull.Value))
                smptnoter_xml_config = reader["opt_val"] as string;
            reader.Close();

            if (smptnoter_xml_config != "")
                return new RCSmtpNoterConfig(smptnoter_xml_config);

            return new RCSmtpNoterConfig();
        }

        /// <summary>
        /// Reads row 100 into a local string. This getter has no catch, so whatever the
        /// RCPifSenderConfig constructor throws reaches the caller.
        /// </summary>
        public RCPifSenderConfig get_current_pif_send_config()
        {
            string conf = "";

            string cmd_st = "SELECT opt_val FROM s_options WHERE opt_id = " + 100.ToString();
            NpgsqlDataReader reader = null;

            db_conn.do_exec_query(cmd_st, out reader, true, true);
            if ((reader.Read() == true) && (reader["opt_val"] != DBNull.Value))
                conf = reader["opt_val"] as string;
            reader.Close();

            if (conf != "")
                return new RCPifSenderConfig(conf);

            return new RCPifSenderConfig();
        }

        /// <summary>
        /// Null configs are ignored. The COUNT query picks the statement: count 0 inserts row 100,
        /// any higher count updates it, so a first save creates the row and later saves overwrite
        /// it.
        /// </summary>
        public void set_new_pif_sender_config(RCPifSenderConfig a_conf)
        {
            if (a_conf == null) return;
            if (db_conn.do_scalar_query("SELECT COUNT(*) as c1 FROM s_options WHERE opt_id = " + 100.ToString(), true, true) > 0)
            {
                string cmd = "UPDATE s_options SET opt_val=:param01 WHERE opt_id=" + 100.ToString();
                db_conn.do_command_query_par(cmd, new string[] { a_conf.get_xml() }, true, true);
            }
            else
            {
                string cmd = "INSERT INTO s_options(opt_id, opt_val) VALUES(" + 100.ToString() + ",:param01)";
                db_conn.do_command_query_par(cmd, new string[] { a_conf.get_xml() }, true, true);
            }
            // Runs after either branch, advancing s_notifications_state_seq through
            // get_seq_and_incr once the new XML has been written.
            db_conn.get_seq_and_incr("s_notifications_state_seq", true);
        }


        /// <summary>
        /// Same COUNT-then-UPDATE-or-INSERT pattern for row 111; a null config writes nothing.
        /// </summary>
        public void set_new_smev_311_config(RCSmev311Config a_conf)
        {
            if (a_conf == null) return;
            if (db_conn.do_scalar_query("SELECT COUNT(*) as c1 FROM s_options WHERE opt_id = " + 111.ToString(), true, true) > 0)
            {
                string cmd = "UPDATE s_options SET opt_val=:param01 WHERE opt_id=" + 111.ToString();
                db_conn.do_command_query_par(cmd, new string[] { a_conf.get_xml() }, true, true);
            }
            else
            {
                string cmd = "INSERT INTO s_options(opt_id, opt_val) VALUES(" + 111.ToString() + ",:param01)";
                db_conn.do_command_query_par(cmd, new string[] { a_conf.get_xml() }, true, true);
            }
        }

        /// <summary>
        /// Stores the fns311440 XML in row 110, which get_current_smev_311_config also reads as its
        /// fallback source.
        /// </summary>
        public void set_new_fns311440_config(RCFnsConfig a_conf)
        {
            if (a_conf == null) return;
            if (db_conn.do_scalar_query("SELECT COUNT(*) as c1 FROM s_options WHERE opt_id = " + 110.ToString(), true, true) > 0)
            {
                string cmd = "UPDATE s_options SET opt_val=:param01 WHERE opt_id=" + 110.ToString();
                db_conn.do_command_query_par(cmd, new string[] { a_conf.get_xml() }, true, true);
            }
            else
            {
                string cmd = "INSERT INTO s_options(opt_id, opt_val) VALUES(" + 110.ToString() + ",:param01)";
                db_conn.do_command_query_par(cmd, new string[] { a_conf.get_xml() }, true, true);
            }
        }

        /// <summary>
        /// Upserts the svk foiv XML into row 901; a null config returns without querying.
        /// </summary>
        public void set_new_svk_foiv_config(epvv_workflow.RCSvkRFoivConfig a_conf)
        {
            if (a_conf == null) return;
            if (db_conn.do_scalar_query("SELECT COUNT(*) as c1 FROM s_options WHERE opt_id = " + 901.ToString(), true, true) > 0)
            {
                string cmd = "UPDATE s_options SET opt_val=:param01 WHERE opt_id=" + 901.ToString();
                db_conn.do_command_query_par(cmd, new string[] { a_conf.get_xml() }, true, true);
            }
            else
            {
                string cmd = "INSERT INTO s_options(opt_id, opt_val) VALUES(" + 901.ToString() + ",:param01)";
                db_conn.do_command_query_par(cmd, new string[] { a_conf.get_xml() }, true, true);
            }
        }

        /// <summary>
        /// Upserts the vbk181 XML into row 1200 by the same COUNT check.
        /// </summary>
        public void set_new_vbk181_config(cb_workflow.RCVbk181Config a_conf)
        {
            if (a_conf == null) return;
            if (db_conn.do_scalar_query("SELECT COUNT(*) as c1 FROM s_options WHERE opt_id = " + 1200.ToString(), true, true) > 0)
            {
                string cmd = "UPDATE s_options SET opt_val=:param01 WHERE opt_id=" + 1200.ToString();
                db_conn.do_command_query_par(cmd, new string[] { a_conf.get_xml() }, true, true);
            }
            else
            {
                string cmd = "INSERT INTO s_options(opt_id, opt_val) VALUES("+1200.ToString()+", :param01)";
                db_conn.do_command_query_par(cmd, new string[] { a_conf.get_xml() }, true, true);
            }
        }

        /// <summary>
        /// Upserts the nbki XML into row 1300; null input is ignored.
        /// </summary>
        public void set_new_nbki_config(nbki_workflow.RCNbkiConfig a_conf)
        {
            if (a_conf == null) return;
            if (db_conn.do_scalar_query("SELECT COUNT(*) as c1 FROM s_options WHERE opt_id = " + 1300.ToString(), true, true) > 0)
            {
                string cmd = "UPDATE s_options SET opt_val=:param01 WHERE opt_id=" + 1300.ToString();
                db_conn.do_command_query_par(cmd, new string[] { a_conf.get_xml() }, true, true);
            }
            else
            {
                string cmd = "INSERT INTO s_options(opt_id, opt_val) VALUES("+1300.ToString()+", :param01)";
                db_conn.do_command_query_par(cmd, new string[] { a_conf.get_xml() }, true, true);
            }
        }

        /// <summary>
        /// Upserts the sfr2207 XML into row 1100.
        /// </summary>
        public void set_new_sfr2207_config(RCSfr2207Config a_conf)
        {
            if (a_conf == null) return;
            if (db_conn.do_scalar_query("SELECT COUNT(*) as c1 FROM s_options WHERE opt_id = " + 1100.ToString(), true, true) > 0)
            {
                string cmd = "UPDATE s_options SET opt_val=:param01 WHERE opt_id=" + 1100.ToString();
                db_conn.do_command_query_par(cmd, new string[] { a_conf.get_xml() }, true, true);
            }
            else
            {
                string cmd = "INSERT INTO s_options(opt_id, opt_val) VALUES("+1100.ToString()+", :param01)";
                db_conn.do_command_query_par(cmd, new string[] { a_conf.get_xml() }, true, true);
            }
        }

        /// <summary>
        /// Upserts the fns4512 XML into row 200, then advances the f4512 state sequences through
        /// get_seq_and_incr.
        /// </summary>
        public void set_new_fns4512_config(RCFns4512Config a_conf)
        {
            if (a_conf == null) return;
            if (db_conn.do_scalar_query("SELECT COUNT(*) as c1 FROM s_options WHERE opt_id = " + 200.ToString(), true, true) > 0)
            {
                string cmd = "UPDATE s_options SET opt_val=:param01 WHERE opt_id=" + 200.ToString();
                db_conn.do_command_query_par(cmd, new string[] { a_conf.get_xml() }, true, true);
            }
            else
            {
                string cmd = "INSERT INTO s_options(opt_id, opt_val) VALUES(" + 200.ToString() + ",:param01)";
                db_conn.do_command_query_par(cmd, new string[] { a_conf.get_xml() }, true, true);
            }
            db_conn.get_seq_and_incr("f4512_sending_state_seq", true);
            db_conn.get_seq_and_incr("f4512_sending_state_seq", true);
            db_conn.get_seq_and_incr("f4512_inwork_state_seq", true);
            db_conn.get_seq_and_incr("f4512_archive_state_seq", true);
        }

        /// <summary>
        /// Upserts the fts1459 XML into row 210.
        /// </summary>
        public void set_new_fts1459_config(RCFts1459Config a_conf)
        {
            if (a_conf == null) return;
            if (db_conn.do_scalar_query("SELECT COUNT(*) as c1 FROM s_options WHERE opt_id = " + 210.ToString(), true, true) > 0)
            {
                string cmd = "UPDATE s_options SET opt_val=:param01 WHERE opt_id=" + 210.ToString();
                db_conn.do_command_query_par(cmd, new string[] { a_conf.get_xml() }, true, true);
            }
            else
            {
                string cmd = "INSERT INTO s_options(opt_id, opt_val) VALUES(" + 210.ToString() + ",:param01)";
                db_conn.do_command_query_par(cmd, new string[] { a_conf.get_xml() }, true, true);
            }
        }

        /// <summary>
        /// Upserts the kyc XML into row 400; null input is ignored.
        /// </summary>
        public void set_new_kyc_config(lkcb_workflow.RCKycConfig c_conf)
        {
            if (c_conf == null) return;
            if (db_conn.do_scalar_query("SELECT COUNT(*) as c1 FROM s_options WHERE opt_id = "+400.ToString(), true, true) > 0)
            {
                string cmd = "UPDATE s_options SET opt_val=:param01 WHERE opt_id=" + 400.ToString();
                db_conn.do_command_query_par(cmd, new string[]{c_conf.get_xml()},true, true);
            }
            else
            {
                string cmd = "INSERT INTO s_options(opt_id, opt_val) VALUES("+400.ToString()+",:param01)";
                db_conn.do_command_query_par(cmd, new string[]{c_conf.get_xml()},true, true);
            }
        }

        /// <summary>
        /// Upserts the 4936 XML into row 500.
        /// </summary>
        public void set_new_4936_config(RC4936Config c_conf)
        {
            if (c_conf == null) return;

            if (db_conn.do_scalar_query("SELECT COUNT(*) as c1 FROM s_options WHERE opt_id = "+500.ToString(), true, true) > 0)
            {
                string cmd = "UPDATE s_options SET opt_val=:param01 WHERE opt_id=" + 500.ToString();
                db_conn.do_command_query_par(cmd, new string[]{c_conf.get_xml()},true, true);
            }
            else
            {
                string cmd = "INSERT INTO s_options(opt_id, opt_val) VALUES("+500.ToString()+",:param01)";
                db_conn.do_command_query_par(cmd, new string[]{c_conf.get_xml()},true, true);
            }
        }

        /// <summary>
        /// Upserts the 5930 XML into row 700.
        /// </summary>
        public void set_new_5930_config(lkcb_workflow.RC5930Config c_conf)
        {
            if (c_conf == null) return;

            if (db_conn.do_scalar_query("SELECT COUNT(*) as c1 FROM s_options WHERE opt_id = "+700.ToString(), true, true) > 0)
            {
                string cmd = "UPDATE s_options SET opt_val=:param01 WHERE opt_id=" + 700.ToString();
                db_conn.do_command_query_par(cmd, new string[]{c_conf.get_xml()},true, true);
            }
            else
            {
                string cmd = "INSERT INTO s_options(opt_id, opt_val) VALUES("+700.ToString()+",:param01)";
                db_conn.do_command_query_par(cmd, new string[]{c_conf.get_xml()},true, true);
            }
        }

        /// <summary>
        /// Upserts the azv XML into row 800.
        /// </summary>
        public void set_new_azv_config(cb_azv.RCAzvConfig c_conf)
        {
            if (c_conf == null) return;

            if (db_conn.do_scalar_query("SELECT COUNT(*) as c1 FROM s_options WHERE opt_id = "+800.ToString(), true, true) > 0)
            {
                string cmd = "UPDATE s_options SET opt_val=:param01 WHERE opt_id=" + 800.ToString();
                db_conn.do_command_query_par(cmd, new string[]{c_conf.get_xml()},true, true);
            }
            else
            {
                string cmd = "INSERT INTO s_options(opt_id, opt_val) VALUES("+800.ToString()+",:param01)";
                db_conn.do_command_query_par(cmd, new string[]{c_conf.get_xml()},true, true);
            }
        }

        /// <summary>
        /// Returns the raw opt_val text of row 10 without parsing it; "" when the row is missing or
        /// NULL.
        /// </summary>
        public string get_serv_time_stamp()
        {
            string res = "";
            NpgsqlDataReader reader = null;

            string cmd = "SELECT opt_val FROM s_options WHERE opt_id = "+10.ToString();
            db_conn.do_exec_query(cmd, out reader, true, true);
            if (reader.Read() && (reader["opt_val"] != DBNull.Value))
                res = reader["opt_val"] as string;

            reader.Close();

            return res;
        }


        /// <summary>
        /// UPDATE-only on row 1, like the SMTP setter, so the row must already exist; a null a_conf
        /// is not checked here and would fail on get_xml.
        /// </summary>
        public void set_new_auth_config(RCAuthConfig a_conf)
        {
            auth_xml_config = a_conf.get_xml();
            string cmd = "UPDATE s_options SET opt_val=:param01 WHERE opt_id=" + 1.ToString();
            db_conn.do_command_query_par(cmd, new string[]{a_conf.get_xml()},true, true);
        }

        /// <summary>
        /// Reads row 600 through the shared auth_xml_config buffer, returning a default
        /// RCP5AccMapConfig when nothing is stored.
        /// </summary>
        public lkcb_workflow.RCP5AccMapConfig get_current_p5_acc_map_config()
        {
            auth_xml_config = "";

            string cmd_rows = "SELECT opt_val FROM s_options WHERE opt_id = " + 600.ToString();
            NpgsqlDataReader reader = null;

            db_conn.do_exec_query(cmd_rows, out reader, true, true);
            if (reader.Read() && (reader["opt_val"] != DBNull.Value))
                auth_xml_config = reader["opt_val"] as string;

            reader.Close();

            if (auth_xml_config != "")
                return new lkcb_workflow.RCP5AccMapConfig(auth_xml_config);

            return new lkcb_workflow.RCP5AccMapConfig();
        }

        /// <summary>
        /// Writes row 600 with the usual COUNT-based choice of UPDATE or INSERT. Only after that
        /// write, and only while check_in_p5_rules is true, does it hand the connection to
        /// a_conf.check_in_p5_rules.
        /// </summary>
        public void set_new_p5_acc_map_config(lkcb_workflow.RCP5AccMapConfig a_conf, bool check_in_p5_rules = true)
        {
            if (a_conf == null)
                return;

            if (db_conn.do_scalar_query("SELECT COUNT(*) as c1 FROM s_options WHERE opt_id = " + 600.ToString(), true, true) > 0)
            {
                string cmd = "UPDATE s_options SET opt_val=:param01 WHERE opt_id=" + 600.ToString();
                db_conn.do_command_query_par(cmd, new string[] { a_conf.get_xml() }, true, true);
            }
            else
            {
                string cmd = "INSERT INTO s_options(opt_id, opt_val) VALUES(" + 600.ToString() + ",:param01)";
                db_conn.do_command_query_par(cmd, new string[] { a_conf.get_xml() }, true, true);
            }

            if (check_in_p5_rules)
                a_conf.check_in_p5_rules(db_conn);



        }


        /// <summary>
        /// новые конфиги для новых транспортов
        /// </summary>
        public epvv_workflow.RCSvkRFoivConfig get_current_svk_foiv_config()
        {
            // Reads row 901; an empty, NULL or missing value yields the default RCSvkRFoivConfig,
            // and parse errors are not caught here.
            string conf = "";

            string cmd_st = "SELECT opt_val FROM s_options WHERE opt_id = " + 901.ToString();
            NpgsqlDataReader reader = null;

            db_conn.do_exec_query(cmd_st, out reader, true, true);
            if ((reader.Read() == true) && (reader["opt_val"] != DBNull.Value))
                conf = reader["opt_val"] as string;
            reader.Close();

            if (conf != "")
                return new epvv_workflow.RCSvkRFoivConfig(conf);

            return new epvv_workflow.RCSvkRFoivConfig();
        }


        public RCFnsConfig get_current_fns311440_config()
        {
            // Shares the auth_xml_config buffer, so calling this overwrites whatever an earlier
            // auth read left there.
            auth_xml_config = "";

            string cmd_rows = "SELECT opt_val FROM s_options WHERE opt_id = " + 110.ToString();
            NpgsqlDataReader reader = null;

            db_conn.do_exec_query(cmd_rows, out reader, true, true);
            if (reader.Read() && (reader["opt_val"] != DBNull.Value))
                auth_xml_config = reader["opt_val"] as string;

            reader.Close();

            if (auth_xml_config != "")
            {
                return new RCFnsConfig(auth_xml_config);
            }

            return new RCFnsConfig();
        }

        /// <summary>
        /// Reads row 111. When that row holds nothing, the config is built from the fns311440
        /// settings instead, so an installation with only row 110 still gets a populated
        /// RCSmev311Config.
        /// </summary>
        public RCSmev311Config get_current_smev_311_config(bool adjust_fields = false)
        {
            auth_xml_config = "";

            string cmd_rows = "SELECT opt_val FROM s_options WHERE opt_id = " + 111.ToString();
            NpgsqlDataReader reader = null;

            db_conn.do_exec_query(cmd_rows, out reader, true, true);
            if (reader.Read() && (reader["opt_val"] != DBNull.Value))
                auth_xml_config = reader["opt_val"] as string;

            reader.Close();

            if (auth_xml_config != "")
            {
                return new RCSmev311Config(auth_xml_config);
            }

            // The fallback runs a second query on row 110 and leaves auth_xml_config holding that
            // row's XML, or "" if it is empty too.
            return new RCSmev311Config(get_current_fns311440_config());
        }
        /// <summary>
        /// Reads row 200. If the stored XML fails to parse, the XmlException is logged as an REvent
        /// and a default RCFns4512Config is returned, so callers always receive an object.
        /// </summary>
        public RCFns4512Config get_current_fns4512_config()
        {
            auth_xml_config = "";

            string cmd_rows = "SELECT opt_val FROM s_options WHERE opt_id = " + 200.ToString();
            NpgsqlDataReader reader = null;

            db_conn.do_exec_query(cmd_rows, out reader, true, true);
            if (reader.Read() && (reader["opt_val"] != DBNull.Value))
                auth_xml_config = reader["opt_val"] as string;

            reader.Close();
            // The try covers only building the object; errors from the query itself are not caught
            // here.
            try
            {
                if (auth_xml_config != "")
                    return new RCFns4512Config(auth_xml_config);

                return new RCFns4512Config();
            }
            catch (XmlException xe)
            {
                REvent e = new REvent(xe);
                e.log();
                return new RCFns4512Config();
            }
        }

        /// <summary>
        /// Same read-parse-or-default pattern for row 1200, logging XmlException and falling back
        /// to the default RCVbk181Config.
        /// </summary>
        public cb_workflow.RCVbk181Config get_current_vbk181_config()
        {
            auth_xml_config = "";

            string cmd_rows = "SELECT opt_val FROM s_options WHERE opt_id = " + 1200.ToString();
            NpgsqlDataReader reader = null;

            db_conn.do_exec_query(cmd_rows, out reader, true, true);
            if (reader.Read() && (reader["opt_val"] != DBNull.Value))
                auth_xml_config = reader["opt_val"] as string;

            reader.Close();
            try
            {
                if (auth_xml_config != "")
                    return new cb_workflow.RCVbk181Config(auth_xml_config);

                return new cb_workflow.RCVbk181Config();
            }
            catch (XmlException xe)
            {
                REvent e = new REvent(xe);
                e.log();
                return new cb_workflow.RCVbk181Config();
            }
        }

        /// <summary>
        /// Same pattern for row 1300 and RCNbkiConfig.
        /// </summary>
        public nbki_workflow.RCNbkiConfig get_current_nbki_config()
        {
            auth_xml_config = "";

            string cmd_rows = "SELECT opt_val FROM s_options WHERE opt_id = " + 1300.ToString();
            NpgsqlDataReader reader = null;

            db_conn.do_exec_query(cmd_rows, out reader, true, true);
            if (reader.Read() && (reader["opt_val"] != DBNull.Value))
                auth_xml_config = reader["opt_val"] as string;

            reader.Close();
            try
            {
                if (auth_xml_config != "")
                    return new nbki_workflow.RCNbkiConfig(auth_xml_config);

                return new nbki_workflow.RCNbkiConfig();
            }
            catch (XmlException xe)
            {
                REvent e = new REvent(xe);
                e.log();
                return new nbki_workflow.RCNbkiConfig();
            }
        }

        /// <summary>
        /// Same pattern for row 1100 and RCSfr2207Config.
        /// </summary>
        public RCSfr2207Config get_current_sfr2207_config()
        {
            auth_xml_config = "";

            string cmd_rows = "SELECT opt_val FROM s_options WHERE opt_id = " + 1100.ToString();
            NpgsqlDataReader reader = null;

            db_conn.do_exec_query(cmd_rows, out reader, true, true);
            if (reader.Read() && (reader["opt_val"] != DBNull.Value))
                auth_xml_config = reader["opt_val"] as string;

            reader.Close();
            try
            {
                if (auth_xml_config != "")
                    return new RCSfr2207Config(auth_xml_config);

                return new RCSfr2207Config();
            }
            catch (XmlException xe)
            {
                REvent e = new REvent(xe);
                e.log();
                return new RCSfr2207Config();
            }
        }


        /// <summary>
        /// 1459
        /// </summary>
        public RCFts1459Config get_current_fts1459_config()
        {
            // Reads row 210 into a local string, so auth_xml_config is left untouched; bad XML is
            // logged and replaced by the default RCFts1459Config.
            string conf = "";

            string cmd_st = "SELECT opt_val FROM s_options WHERE opt_id = " + 210.ToString();
            NpgsqlDataReader reader = null;

            db_conn.do_exec_query(cmd_st, out reader, true, true);
            if ((reader.Read() == true) && (reader["opt_val"] != DBNull.Value))
                conf = reader["opt_val"] as string;
            reader.Close();

            try
            {
                if (conf != "")
                    return new RCFts1459Config(conf);

                return new RCFts1459Config();
            }
            catch (XmlException xe)
            {
                REvent e = new REvent(xe);
                e.log();
                return new RCFts1459Config();
            }
        }


        /// <summary>
        /// Reads row 500 into a local string; an XmlException while parsing gives a logged event
        /// and the default RC4936Config.
        /// </summary>
        public RC4936Config get_current_4936_config()
        {
            string conf = "";

            string cmd_st = "SELECT opt_val FROM s_options WHERE opt_id = " + 500.ToString();
            NpgsqlDataReader reader = null;

            db_conn.do_exec_query(cmd_st, out reader, true, true);
            if ((reader.Read() == true) && (reader["opt_val"] != DBNull.Value))
                conf = reader["opt_val"] as string;
            reader.Close();

            try
            {
                if (conf != "")
                    return new RC4936Config(conf);

                return new RC4936Config();
            }
            catch (XmlException xe)
            {
                REvent e = new REvent(xe);
                e.log();
                return new RC4936Config();
            }
        }

        /// <summary>
        /// Reads row 700, with the same logging fallback to the default RC5930Config.
        /// </summary>
        public lkcb_workflow.RC5930Config get_current_5930_config()
        {
            string conf = "";

            string cmd_st = "SELECT opt_val FROM s_options WHERE opt_id = " + 700.ToString();
            NpgsqlDataReader reader = null;

            db_conn.do_exec_query(cmd_st, out reader, true, true);
            if ((reader.Read() == true) && (reader["opt_val"] != DBNull.Value))
                conf = reader["opt_val"] as string;
            reader.Close();

            try
            {
                if (conf != "")
                    return new lkcb_workflow.RC5930Config(conf);

                return new lkcb_workflow.RC5930Config();
            }
            catch (XmlException xe)
            {
                REvent e = new REvent(xe);
                e.log();
                return new lkcb_workflow.RC5930Config();
            }
        }

        /// <summary>
        /// Reads row 800, with the same logging fallback to the default RCAzvConfig.
        /// </summary>
        public cb_azv.RCAzvConfig get_current_azv_config()
        {
            string conf = "";

            string cmd_st = "SELECT opt_val FROM s_options WHERE opt_id = " + 800.ToString();
            NpgsqlDataReader reader = null;

            db_conn.do_exec_query(cmd_st, out reader, true, true);
            if ((reader.Read() == true) && (reader["opt_val"] != DBNull.Value))
                conf = reader["opt_val"] as string;
            reader.Close();


            try
            {
                if (conf != "")
                    return new cb_azv.RCAzvConfig(conf);

                return new cb_azv.RCAzvConfig();
            }
            catch (XmlException xe)
            {
                REvent e = new REvent(xe);
                e.log();
                return new cb_azv.RCAzvConfig();
            }
        }

        /// <summary>
        /// Reads row 400, with the same logging fallback to the default RCKycConfig.
        /// </summary>
        public lkcb_workflow.RCKycConfig get_current_kyc_config()
        {
            string conf = "";

            string cmd_st = "SELECT opt_val FROM s_options WHERE opt_id = " + 400.ToString();
            NpgsqlDataReader reader = null;

            db_conn.do_exec_query(cmd_st, out reader, true, true);
            if ((reader.Read() == true) && (reader["opt_val"] != DBNull.Value))
                conf = reader["opt_val"] as string;
            reader.Close();


            try
            {
                if (conf != "")
                    return new lkcb_workflow.RCKycConfig(conf);

                return new lkcb_workflow.RCKycConfig();
            }
            catch (XmlException xe)
            {
                REvent e = new REvent(xe);
                e.log();
                return new lkcb_workflow.RCKycConfig();
            }
        }

        /// <summary>
        /// Reads row 1 into auth_xml_config. Unlike the getters above there is no XmlException
        /// handler, so a parse error from RCAuthConfig propagates to the caller.
        /// </summary>
        public RCAuthConfig get_current_auth_config()
        {
            auth_xml_config = "";

            string cmd_rows = "SELECT opt_val FROM s_options WHERE opt_id = " + 1.ToString();
            NpgsqlDataReader reader = null;

            db_conn.do_exec_query(cmd_rows, out reader, true, true);
            if (reader.Read() && (reader["opt_val"] != DBNull.Value))
                auth_xml_config = reader["opt_val"] as string;

            reader.Close();

            if (auth_xml_config != "")
            {
                return new RCAuthConfig(auth_xml_config);
            }

            return new RCAuthConfig();
        }
    }
}
