/*
 * Represents one user request, which pairs a title, a GUID, a creation time and an ended flag with
 * a parameters object derived from RCUserReqParamsBase. A request can be built from a title and
 * parameters, copied from another request, or rebuilt from an s_user_reqs row. When rebuilt from a
 * row, the numeric type column picks the parameters subclass and the stored XML text goes to that
 * subclass's unpack_from_xml. save_db does the reverse: it writes the type and category numbers,
 * the database's current time, the get_xml_val text and the GUID. Callers can then read the
 * request type, or check whether a client's last event is older than the configured wait.
 */
using System;

namespace ixvobex
{
    public class RCUserReq
    {
        /// <summary>
        /// параметры запроса
        /// </summary>
        public RCUserReqParamsBase req_params;

        /// <summary>
        /// заголовок запроса
        /// </summary>
        public String req_title = "";

        /// <summary>
        /// guid запроса
        /// </summary>
        public String req_guid = "";

        /// <summary>
        /// время сформирования запроса
        /// </summary>
        public DateTime dt_create = DateTime.Now;

        /// <summary>
        /// Within this class it is copied by the copy constructor, set to false by the other
        /// constructors, and not written by save_db.
        /// </summary>
        public Boolean is_ended = false;
        /// <summary>
        /// конструирует заполненный запрос
        /// </summary>
        /// <param name="_title">название запроса</param>
        /// <param name="_req_params">параметры запроса</param>
        public RCUserReq(String _title, RCUserReqParamsBase _req_params)
        {
            req_title = _title;
            // Each request built this way gets a fresh GUID; only the copy constructor and the
            // reader constructor keep an existing one.
            req_guid = Guid.NewGuid().ToString();
            // The parameters are held through RCUserReqParamsBase.create_copy rather than by
            // keeping the caller's reference.
            req_params = RCUserReqParamsBase.create_copy(_req_params);
        }

        /// <summary>
        /// Копирующий конструктор
        /// </summary>
        /// <param name="_other">копируемый</param>
        public RCUserReq(RCUserReq _other)
        {
            req_title = _other.req_title;
            req_guid = _other.req_guid;
            req_params = RCUserReqParamsBase.create_copy(_other.req_params);
            dt_create = _other.dt_create;
            is_ended = _other.is_ended;
        }

        /// <summary>
        /// создание из датаридера
        /// </summary>
        /// <param name="reader">динамический датасет</param>
        public RCUserReq(Npgsql.NpgsqlDataReader reader)
        {
            req_title = "";
            is_ended = false;

            // Unboxing to Int16 needs the column to arrive as a 16-bit integer; any other boxed
            // type throws InvalidCastException before the enum cast.
            RCUserReqType rq_type = (RCUserReqType)(Int16)reader["req_id_type"];

            // This is the server time that save_db stored through now(), not the dt_create the
            // saved object had in memory.
            dt_create = (DateTime)reader["req_time"];
            req_guid = reader["req_guid"] as string;

            // A NULL str_params column becomes an empty string before it reaches unpack_from_xml.
            String xml_params = "";
            if (reader["str_params"] != DBNull.Value)
            {
                xml_params = reader["str_params"] as string;
            }

            // Each check is a separate if statement. A type that matches none of them leaves
            // req_params null, so no unpacking happens and get_u_req_type reports
            // RC_USER_REQ_UNDEFINED.
            if (rq_type == RCUserReqType.RC_USER_REQ_4512_MAKE_ARCH)
            {
                req_params = new RCUserReq4512MakeArch();
            }
            if (rq_type == RCUserReqType.RC_USER_REQ_4512_UPLOAD_ARCH)
            {
                req_params = new RCUserReq4512UploadArch();
            }
            if (rq_type == RCUserReqType.RC_USER_REQ_1459_RELOAD_ARCH)
            {
                req_params = new RCUserReq1459ReloadArch();
            }
            if (rq_type == RCUserReqType.RC_USER_REQ_1459_TO_ABS)
            {
                req_params = new RCUserReq1459ToAbs();
            }
            if (rq_type == RCUserReqType.RC_USER_REQ_1459_UPLOAD_ARCH)
            {
                req_params = new RCUserReq1459UploadArch();
            }
            if (rq_type == RCUserReqType.RC_USER_REQ_440_RESEND_OUT_SMEV || rq_type == RCUserReqType.RC_USER_REQ_403_RESEND_OUT_SMEV || rq_type == RCUserReqType.RC_USER_REQ_6952_RESEND_OUT_SMEV)
            {
                req_params = new RCUserReq440ResendSmev(rq_type);
            }
            if (rq_type == RCUserReqType.RC_USER_REQ_311_FNS_RESEND_OUT_SMEV || rq_type == RCUserReqType.RC_USER_REQ_311_SFR_RESEND_OUT_SMEV)
            {
                req_params = new RCUserReq311ResendSmev(rq_type);
            }
            if (rq_type == RCUserReqType.RC_USER_REQ_6952_SEND_RESP || rq_type == RCUserReqType.RC_USER_REQ_403_SEND_RESP)
            {
                req_params = new RCUserReqSendResponseSmev(rq_type);
            }
            if (rq_type == RCUserReqType.RC_USER_REQ_PB_440_SEND || rq_type == RCUserReqType.RC_USER_REQ_PB_SMEV_SEND)
            {
                req_params = new RCUserReqPbSend(rq_type);
            }
            if (rq_type == RCUserReqType.RC_USER_REQ_DB_CLEAR)
            {
                req_params = new RCUserReqDbEsClear();
            }
            if (rq_type == RCUserReqType.RC_USER_REQ_311_SMEV_FNS_ETALON_SEND)
            {
                req_params = new RCUserReqSmev311EtalonFns();
            }
            if (rq_type == RCUserReqType.RC_USER_REQ_311_SMEV_SFR_ETALON_SEND)
            {
                req_params = new RCUserReqSmev311EtalonSfr();
            }
            if (rq_type == RCUserReqType.RC_USER_REQ_440_SMEV_403_ETALON_SEND)
            {
                req_params = new RCUserReqSmev403Etalon();
            }
            if (rq_type == RCUserReqType.RC_USER_REQ_6952_SMEV_ETALON_SEND)
            {
                req_params = new RCUserReqSmev6952Etalon(false);
            }
            if (req_params != null)
            {
                req_params.unpack_from_xml(xml_params);
            }
        }

        /// <summary>
        /// Uses no instance state. DateTime.MinValue means no event was recorded and is never
        /// expired. Any other time is expired once it is not newer than now minus
        /// get_req_life_waitable_min minutes. Example with a 30-minute wait at 12:00: an event at
        /// 11:40 is after 11:30, so the result is false; an event at 11:30 or 11:20 gives true.
        /// </summary>
        public Boolean is_expired_client_time(DateTime last_evt_time)
        {
            if (last_evt_time == DateTime.MinValue)
            {
                return false;
            }
            if (last_evt_time > DateTime.Now - TimeSpan.FromMinutes(RCWorkBalancing.get_req_life_waitable_min()))
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// сохраняет запрос в БД
        /// </summary>
        /// <param name="db_conn">соединение с Бд</param>
        public void save_db(PsDb db_conn)
        {
            // req_params must be non-null here. Only the type and category numbers are spliced
            // into the SQL text. The XML and the GUID are bound as :param01 and :param02 in the
            // order of the pars array, and the stored time comes from now() rather than dt_create.
            String sql_req_params = this.req_params.get_xml_val();
            String sql_query = "INSERT INTO s_user_reqs(";
            sql_query += "req_id_type, ";
            sql_query += "req_id_category, ";
            sql_query += "req_time, ";
            sql_query += "str_params, ";
            sql_query += "req_guid) ";
            sql_query += " VALUES(";
            sql_query += ((int)req_params.req_type).ToString() + ",";
            sql_query += ((int)req_params.req_volume).ToString() + ",";
            sql_query += "now()::timestamp without time zone ";
            sql_query += ", :param01";
            sql_query += ", :param02";
            sql_query += ")";
            String[] pars = { sql_req_params, req_guid };
            db_conn.do_command_query_par(sql_query, pars, true, true);
            // The activity time is updated only when the program runs as RC_TYPE_SC_SERVICE.
            if (TrGlobal.app_type == RCollProgType.RC_TYPE_SC_SERVICE)
            {
                RCWorkContext.update_activity_time();
            }
        }

        /// <summary>
        /// Returns RC_USER_REQ_UNDEFINED when there are no parameters, as after loading a row whose
        /// type the reader constructor does not map.
        /// </summary>
        public RCUserReqType get_u_req_type()
        {
            RCUserReqType u_type = RCUserReqType.RC_USER_REQ_UNDEFINED;
            if (req_params != null)
            {
                u_type = req_params.req_type;
            }
            return u_type;
        }
    }
}
