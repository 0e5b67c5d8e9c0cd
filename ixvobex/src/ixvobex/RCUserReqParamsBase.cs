/*
 * Defines the shape shared by user task parameters: every task carries a volume (section) and a
 * type. Each subclass packs its own fields into XML with get_xml_val and restores them with
 * unpack_from_xml. create_copy clones a task of unknown class by looking at req_type and calling
 * the matching subclass copy constructor. The two protected constructors are the ones subclasses
 * chain to.
 */
using System;

namespace ixvobex
{
	public abstract class RCUserReqParamsBase
	{
        public RCUserReqVolumeType req_volume;    // раздел (секция)
        public RCUserReqType req_type;            // вид выполняемой задачи

        // распаковка xml представления запроса
        public abstract void unpack_from_xml(String _xml_data);

        // возвращает xml представление параметров задачи
        public abstract string get_xml_val();

        // получение имени задачи по ее целочисленному коду
        public static String int_to_user_req_name(int _ureq)
        {
            // Casting an int with no named enum member does not fail; Enum.ToString then returns
            // the number itself as text, e.g. "57".
            RCUserReqType u_req = (RCUserReqType)_ureq;
            return u_req.ToString();
        }

        // создание копии ЗАДАЧИ
        public static RCUserReqParamsBase create_copy(RCUserReqParamsBase _other)
        {
            RCUserReqParamsBase rc = null;

            // Each branch's cast assumes the object's class matches its req_type; an object of
            // another class reaching a branch makes the cast throw InvalidCastException.
            if (_other.req_type == RCUserReqType.RC_USER_REQ_4512_MAKE_ARCH)
            {
                return new RCUserReq4512MakeArch((RCUserReq4512MakeArch)_other);
            }

            if (_other.req_type == RCUserReqType.RC_USER_REQ_4512_UPLOAD_ARCH)
            {
                return new RCUserReq4512UploadArch((RCUserReq4512UploadArch)_other);
            }

            if (_other.req_type == RCUserReqType.RC_USER_REQ_1459_TO_ABS)
            {
                return new RCUserReq1459ToAbs((RCUserReq1459ToAbs)_other);
            }

            if (_other.req_type == RCUserReqType.RC_USER_REQ_1459_UPLOAD_ARCH)
            {
                return new RCUserReq1459UploadArch((RCUserReq1459UploadArch)_other);
            }

            if (_other.req_type == RCUserReqType.RC_USER_REQ_1459_RELOAD_ARCH)
            {
                return new RCUserReq1459ReloadArch((RCUserReq1459ReloadArch)_other);
            }

            // Three resend types share RCUserReq440ResendSmev, so they are all copied by the same
            // constructor.
            if ((_other.req_type == RCUserReqType.RC_USER_REQ_440_RESEND_OUT_SMEV) || 
                (_other.req_type == RCUserReqType.RC_USER_REQ_403_RESEND_OUT_SMEV) || 
                (_other.req_type == RCUserReqType.RC_USER_REQ_6952_RESEND_OUT_SMEV))
            {
                return new RCUserReq440ResendSmev((RCUserReq440ResendSmev)_other);
            }

            if (_other.req_type == RCUserReqType.RC_USER_REQ_311_FNS_RESEND_OUT_SMEV || 
                _other.req_type == RCUserReqType.RC_USER_REQ_311_SFR_RESEND_OUT_SMEV)
            {
                return new RCUserReq311ResendSmev((RCUserReq311ResendSmev)_other);
            }

            if ((_other.req_type == RCUserReqType.RC_USER_REQ_6952_SEND_RESP || _other.req_type == RCUserReqType.RC_USER_REQ_403_SEND_RESP))
            {
                return new RCUserReqSendResponseSmev((RCUserReqSendResponseSmev)_other);
            }

            if (_other.req_type == RCUserReqType.RC_USER_REQ_PB_440_SEND || _other.req_type == RCUserReqType.RC_USER_REQ_PB_SMEV_SEND)
            {
                return new RCUserReqPbSend((RCUserReqPbSend)_other);
            }

            if (_other.req_type == RCUserReqType.RC_USER_REQ_DB_CLEAR)
            {
                return new RCUserReqDbEsClear((RCUserReqDbEsClear)_other);
            }
            
            if (_other.req_type == RCUserReqType.RC_USER_REQ_311_SMEV_FNS_ETALON_SEND)
            {
                return new RCUserReqSmev311EtalonFns((RCUserReqSmev311EtalonFns)_other);
            }

            if (_other.req_type == RCUserReqType.RC_USER_REQ_311_SMEV_SFR_ETALON_SEND)
            {
                return new RCUserReqSmev311EtalonSfr((RCUserReqSmev311EtalonSfr)_other);
            }

            if (_other.req_type == RCUserReqType.RC_USER_REQ_440_SMEV_403_ETALON_SEND)
            {
                return new RCUserReqSmev403Etalon((RCUserReqSmev403Etalon)_other);
            }

            if (_other.req_type == RCUserReqType.RC_USER_REQ_6952_SMEV_ETALON_SEND)
            {
                return new RCUserReqSmev6952Etalon((RCUserReqSmev6952Etalon)_other);
            }

            // A type with no branch above falls through to null, so the caller gets no copy for
            // it.
            return rc;
        }

        // конструктор  для инстанциации предка конкретного URQ
        protected RCUserReqParamsBase(RCUserReqVolumeType _vol, RCUserReqType _type)
        {
            // Subclasses pass a fixed volume and either a fixed type or one supplied by their own
            // caller.
            this.req_volume = _vol;
            this.req_type = _type;
        }

        // конструктор копирования задачи
        protected RCUserReqParamsBase(RCUserReqParamsBase _other)
        {
            // Copies only the two base fields; each subclass copy constructor copies its own
            // fields after this.
            this.req_type = _other.req_type;
            this.req_volume = _other.req_volume;
        }
	}
}
