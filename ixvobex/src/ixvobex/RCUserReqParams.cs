/*
 * Defines three request-parameter types of the RCUserReqParamsBase family: a database cleanup
 * request with five start/end date pairs, a 4512 archive upload that lists transaction IDs, and a
 * 4512 archive generation request. Each type fixes its volume and request type in the base
 * constructor. Each also has an empty constructor, used by the RCUserReq reader path, and a copy
 * constructor. Each pairs get_xml_val, which builds a small XML string by hand, with
 * unpack_from_xml, which reads the fields back by child-element name. The get_xml_val text is what
 * RCUserReq.save_db stores in str_params, and unpack_from_xml is called on a freshly built empty
 * object when a row is loaded.
 */
using System;
using System.Xml;
using System.Collections.Generic;
using System.Globalization;

namespace ixvobex
{
    /// <summary>
    /// запрос на очистку БД от записей
    /// </summary>
    public class RCUserReqDbEsClear : RCUserReqParamsBase
    {
        /// <summary>
        /// c какого времени удалять
        /// </summary>
        public DateTime dt_fns_311_del_period0 = DateTime.MinValue;
        /// <summary>
        /// по какое время удалять
        /// </summary>
        public DateTime dt_fns_311_del_period1 = DateTime.MinValue;

        /// <summary>
        /// As with the 311 pair above, DateTime.MinValue marks an end as unset; get_xml_val and
        /// log_req_params include a pair only when both its start and its end differ from MinValue.
        /// </summary>
        public DateTime dt_fns_440_del_period0 = DateTime.MinValue;
        public DateTime dt_fns_440_del_period1 = DateTime.MinValue;

        public DateTime dt_4512_del_period0 = DateTime.MinValue;
        public DateTime dt_4512_del_period1 = DateTime.MinValue;

        public DateTime dt_1459_del_period0 = DateTime.MinValue;
        public DateTime dt_1459_del_period1 = DateTime.MinValue;

        /// <summary>
        /// The events pair is serialized like the others, but log_req_params does not show it; the
        /// log lists only the 311 and 440 ranges.
        /// </summary>
        public DateTime dt_events_del_period0 = DateTime.MinValue;
        public DateTime dt_events_del_period1 = DateTime.MinValue;

        /// <summary>
        /// конструктор
        /// </summary>
        public RCUserReqDbEsClear(DateTime _dt_311_del_period0, DateTime _dt_311_del_period1,
                                                    DateTime _dt_440_del_period0, DateTime _dt_440_del_period1,
                                                    DateTime _dt_evt_del_period0, DateTime _dt_evt_del_period1,
                                                    DateTime _dt_4512_del_period0, DateTime _dt_4512_del_period1,
                                                    DateTime _dt_1459_del_period0, DateTime _dt_1459_del_period1) :
                                base(RCUserReqVolumeType.RC_USER_REQ_VOLUME_DB_SERVICE, RCUserReqType.RC_USER_REQ_DB_CLEAR)
        {
            // The parameter order is 311, 440, events, 4512, 1459, which differs from the field
            // order. All ten arguments are DateTime, so a positional swap would not be caught at
            // compile time.
            dt_fns_311_del_period0 = _dt_311_del_period0;
            dt_fns_311_del_period1 = _dt_311_del_period1;

            dt_fns_440_del_period0 = _dt_440_del_period0;
            dt_fns_440_del_period1 = _dt_440_del_period1;

            dt_events_del_period0 = _dt_evt_del_period0;
            dt_events_del_period1 = _dt_evt_del_period1;

            dt_1459_del_period0 = _dt_1459_del_period0;
            dt_1459_del_period1 = _dt_1459_del_period1;

            dt_4512_del_period0 = _dt_4512_del_period0;
            dt_4512_del_period1 = _dt_4512_del_period1;
        }
        /// <summary>
        /// пустой конструктор
        /// </summary>
        public RCUserReqDbEsClear() :
                        base(RCUserReqVolumeType.RC_USER_REQ_VOLUME_DB_SERVICE, RCUserReqType.RC_USER_REQ_DB_CLEAR)
        {
        }
        /// <summary>
        /// копирующий конструктора
        /// </summary>
        public RCUserReqDbEsClear(RCUserReqDbEsClear _other) : base(_other)
        {
            // DateTime is a value type, so the copy shares nothing with the source.
            dt_events_del_period0 = _other.dt_events_del_period0;
            dt_events_del_period1 = _other.dt_events_del_period1;

            dt_fns_440_del_period0 = _other.dt_fns_440_del_period0;
            dt_fns_440_del_period1 = _other.dt_fns_440_del_period1;

            dt_fns_311_del_period0 = _other.dt_fns_311_del_period0;
            dt_fns_311_del_period1 = _other.dt_fns_311_del_period1;

            dt_1459_del_period0 = _other.dt_1459_del_period0;
            dt_1459_del_period1 = _other.dt_1459_del_period1;

            dt_4512_del_period0 = _other.dt_4512_del_period0;
            dt_4512_del_period1 = _other.dt_4512_del_period1;
        }
        /// <summary>
        /// выводим в журнал парметры
        /// </summary>
        public void log_req_params()
        {
            // The title is fixed; only the body grows. The 311 and 440 ranges are each printed
            // with ToShortDateString in the current culture.
            string str_req_title = "Новый запрос удаление данных их БД...";
            string str_logout = "Новый запрос удаление данных их БД:";
            if (dt_fns_311_del_period0 != DateTime.MinValue && dt_fns_311_del_period1 != DateTime.MinValue)
            {
                str_logout += "\r\n" + "311-П диапазон удаления: " + dt_fns_311_del_period0.ToShortDateString() + " - " + dt_fns_311_del_period1.ToShortDateString();
            }
            if (dt_fns_440_del_period0 != DateTime.MinValue && dt_fns_440_del_period1 != DateTime.MinValue)
            {
                str_logout += "\r\n" + "440-П диапазон удаления: " + dt_fns_440_del_period0.ToShortDateString() + " - " + dt_fns_440_del_period1.ToShortDateString();
            }
            REvent revt_log = new REvent(ELogLevel.UA_LOG_INFO, ELogType.UA_LOGT_SYSTEM, str_req_title, str_logout);
            revt_log.log();
        }
        /// <summary>
        /// распаковка из xml запроса
        /// </summary>
        public override void unpack_from_xml(string _xml_data)
        {
            // XmlDocument.Load throws XmlException on text that is not well-formed XML, and that
            // includes an empty string.
            XmlDocument rc_xml_doc = new XmlDocument();
            System.IO.StringReader rc_st_reader = new System.IO.StringReader(_xml_data);
            rc_xml_doc.Load(rc_st_reader);

            // The XmlNodeList indexer returns null when no element has this tag, so a document
            // without this root leaves every field unchanged.
            XmlNode rc_node_req = rc_xml_doc.GetElementsByTagName("RCUserReqDbEsClear")[0];
            if (rc_node_req == null)
            {
                return;
            }

            // Children are matched by name, so their order is free. Unknown names are skipped, and
            // a name that appears twice keeps its last value. A missing element leaves its field
            // as it was, which is MinValue on a freshly built object.
            for (int i = 0; i < rc_node_req.ChildNodes.Count; i++)
            {
                XmlElement rc_sub_el = rc_node_req.ChildNodes[i] as XmlElement;
                string el_val = rc_sub_el.InnerText;
                if (rc_sub_el.Name == "dt_events_del_period0")
                {
                    // ParseExact with yyyyMMdd and the invariant culture accepts exactly eight
                    // digits after trimming. Anything else throws FormatException, which stops the
                    // unpacking of the remaining children.
                    dt_events_del_period0 = DateTime.ParseExact(el_val.Trim(), "yyyyMMdd", System.Globalization.CultureInfo.InvariantCulture);
                }
                if (rc_sub_el.Name == "dt_events_del_period1")
                {
                    dt_events_del_period1 = DateTime.ParseExact(el_val.Trim(), "yyyyMMdd", System.Globalization.CultureInfo.InvariantCulture);
                }
                if (rc_sub_el.Name == "dt_fns_311_del_period0")
                {
                    dt_fns_311_del_period0 = DateTime.ParseExact(el_val.Trim(), "yyyyMMdd", System.Globalization.CultureInfo.InvariantCulture);
                }
                if (rc_sub_el.Name == "dt_fns_311_del_period1")
                {
                    dt_fns_311_del_period1 = DateTime.ParseExact(el_val.Trim(), "yyyyMMdd", System.Globalization.CultureInfo.InvariantCulture);
                }

                if (rc_sub_el.Name == "dt_fns_440_del_period0")
                {
                    dt_fns_440_del_period0 = DateTime.ParseExact(el_val.Trim(), "yyyyMMdd", System.Globalization.CultureInfo.InvariantCulture);
                }
                if (rc_sub_el.Name == "dt_fns_440_del_period1")
                {
                    dt_fns_440_del_period1 = DateTime.ParseExact(el_val.Trim(), "yyyyMMdd", System.Globalization.CultureInfo.InvariantCulture);
                }
                if (rc_sub_el.Name == "dt_1459_del_period0")
                {
                    dt_1459_del_period0 = DateTime.ParseExact(el_val.Trim(), "yyyyMMdd", System.Globalization.CultureInfo.InvariantCulture);
                }
                if (rc_sub_el.Name == "dt_1459_del_period1")
                {
                    dt_1459_del_period1 = DateTime.ParseExact(el_val.Trim(), "yyyyMMdd", System.Globalization.CultureInfo.InvariantCulture);
                }
                if (rc_sub_el.Name == "dt_4512_del_period0")
                {
                    dt_4512_del_period0 = DateTime.ParseExact(el_val.Trim(), "yyyyMMdd", System.Globalization.CultureInfo.InvariantCulture);
                }
                if (rc_sub_el.Name == "dt_4512_del_period1")
                {
                    dt_4512_del_period1 = DateTime.ParseExact(el_val.Trim(), "yyyyMMdd", System.Globalization.CultureInfo.InvariantCulture);
                }
            }
        }
        /// <summary>
        /// переводим варинаты запроса в XML текст
        /// </summary>
        public override string get_xml_val()
        {
            // Dates are written as yyyyMMdd with the invariant culture, so the time of day is
            // dropped: a value that has hours set comes back from unpack_from_xml at midnight of
            // the same day. With no pair set, the result is just the root element, which unpacks
            // to all-MinValue fields.
            string str_xml_res = "<RCUserReqDbEsClear>\r\n";

            // A pair with only one end set is left out entirely, so after a round trip its set end
            // also comes back as MinValue.
            if (dt_events_del_period0 != DateTime.MinValue && dt_events_del_period1 != DateTime.MinValue)
            {
                str_xml_res += "<dt_events_del_period0>" + dt_events_del_period0.ToString("yyyyMMdd", System.Globalization.CultureInfo.InvariantCulture) + "</dt_events_del_period0>\r\n";
                str_xml_res += "<dt_events_del_period1>" + dt_events_del_period1.ToString("yyyyMMdd", System.Globalization.CultureInfo.InvariantCulture) + "</dt_events_del_period1>\r\n";
            }
            if (dt_fns_311_del_period0 != DateTime.MinValue && dt_fns_311_del_period1 != DateTime.MinValue)
            {
                str_xml_res += "<dt_fns_311_del_period0>" + dt_fns_311_del_period0.ToString("yyyyMMdd", System.Globalization.CultureInfo.InvariantCulture) + "</dt_fns_311_del_period0>\r\n";
                str_xml_res += "<dt_fns_311_del_period1>" + dt_fns_311_del_period1.ToString("yyyyMMdd", System.Globalization.CultureInfo.InvariantCulture) + "</dt_fns_311_del_period1>\r\n";
            }
            if (dt_fns_440_del_period0 != DateTime.MinValue && dt_fns_440_del_period1 != DateTime.MinValue)
            {
                str_xml_res += "<dt_fns_440_del_period0>" + dt_fns_440_del_period0.ToString("yyyyMMdd", System.Globalization.CultureInfo.InvariantCulture) + "</dt_fns_440_del_period0>\r\n";
                str_xml_res += "<dt_fns_440_del_period1>" + dt_fns_440_del_period1.ToString("yyyyMMdd", System.Globalization.CultureInfo.InvariantCulture) + "</dt_fns_440_del_period1>\r\n";
            }
            if (dt_1459_del_period0 != DateTime.MinValue && dt_1459_del_period1 != DateTime.MinValue)
            {
                str_xml_res += "<dt_1459_del_period0>" + dt_1459_del_period0.ToString("yyyyMMdd", System.Globalization.CultureInfo.InvariantCulture) + "</dt_1459_del_period0>\r\n";
                str_xml_res += "<dt_1459_del_period1>" + dt_1459_del_period1.ToString("yyyyMMdd", System.Globalization.CultureInfo.InvariantCulture) + "</dt_1459_del_period1>\r\n";
            }
            if (dt_4512_del_period0 != DateTime.MinValue && dt_4512_del_period1 != DateTime.MinValue)
            {
                str_xml_res += "<dt_4512_del_period0>" + dt_4512_del_period0.ToString("yyyyMMdd", System.Globalization.CultureInfo.InvariantCulture) + "</dt_4512_del_period0>\r\n";
                str_xml_res += "<dt_4512_del_period1>" + dt_4512_del_period1.ToString("yyyyMMdd", System.Globalization.CultureInfo.InvariantCulture) + "</dt_4512_del_period1>\r\n";
            }
            str_xml_res += "</RCUserReqDbEsClear>";

            return str_xml_res;
        }

    }



    /// <summary>
    /// параметры запроса выгрузить в архив отчет 4512
    /// </summary>
    public class RCUserReq4512UploadArch : RCUserReqParamsBase
    {
        /// <summary>
        /// идентификаторы транзакций, по которым идет выгрузка
        /// </summary>
        public List<long> tr_ids = new List<long>();

        /// <summary>
        /// конструктор
        /// </summary>
        public RCUserReq4512UploadArch(List<long> _tr_ids) :
            base(RCUserReqVolumeType.RC_USER_REQ_VOLUME_4512, RCUserReqType.RC_USER_REQ_4512_UPLOAD_ARCH)
        {
            // The IDs are copied one by one, so later changes to the caller's list do not reach
            // tr_ids.
            for (int i = 0; i < _tr_ids.Count; i++)
            {
                tr_ids.Add(_tr_ids[i]);
            }
        }

        /// <summary>
        /// пустой конструктор
        /// </summary>
        public RCUserReq4512UploadArch() :
            base(RCUserReqVolumeType.RC_USER_REQ_VOLUME_4512, RCUserReqType.RC_USER_REQ_4512_UPLOAD_ARCH)
        {
        }
        /// <summary>
        /// копирующий конструктора
        /// </summary>
        public RCUserReq4512UploadArch(RCUserReq4512UploadArch _other) : base(_other)
        {
            // The element-wise copy gives the new object its own list.
            for (int i = 0; i < _other.tr_ids.Count; i++)
            {
                tr_ids.Add(_other.tr_ids[i]);
            }
        }
        /// <summary>
        /// распаковка из xml запроса
        /// </summary>
        public override void unpack_from_xml(string _xml_data)
        {
            // An empty string, which RCUserReq passes for a NULL column, leaves the list untouched
            // instead of reaching XmlDocument.Load.
            if (_xml_data == "")
            {
                return;
            }
            XmlDocument rc_xml_doc = new XmlDocument();
            System.IO.StringReader rc_st_reader = new System.IO.StringReader(_xml_data);
            rc_xml_doc.Load(rc_st_reader);

            XmlNode rc_node_req = rc_xml_doc.GetElementsByTagName("RCUserReq4512UploadArch")[0];
            if (rc_node_req == null)
            {
                return;
            }

            // IDs are appended to whatever tr_ids already holds, in document order, so unpacking
            // into an object that already has IDs adds to them.
            for (int i = 0; i < rc_node_req.ChildNodes.Count; i++)
            {
                XmlElement rc_sub_el = rc_node_req.ChildNodes[i] as XmlElement;
                string el_val = rc_sub_el.InnerText;
                if (rc_sub_el.Name == "tran_id")
                {
                    // A value that is not an integer in the Int64 range throws FormatException or
                    // OverflowException and stops the loop.
                    tr_ids.Add(Int64.Parse(el_val));
                }
            }
        }
        /// <summary>
        /// переводим варинаты запроса в XML текст
        /// </summary>
        public override string get_xml_val()
        {
            // Writes one tran_id element per ID, in list order; an empty list gives just the root
            // element, which unpacks to an empty list.
            string str_xml_res = "<RCUserReq4512UploadArch>\r\n";
            for (int i = 0; i < tr_ids.Count; i++)
            {
                str_xml_res += "<tran_id>";
                str_xml_res += tr_ids[i].ToString();
                str_xml_res += "</tran_id>\r\n";
            }

            str_xml_res += "</RCUserReq4512UploadArch>";

            return str_xml_res;
        }

    }

    /// <summary>
    /// параметры запроса сгенерировать архив отчетов 4512
    /// </summary>
    public class RCUserReq4512MakeArch : RCUserReqParamsBase
    {
        /// <summary>
        /// дата, инициирующая генерацию отчетов
        /// </summary>
        public DateTime gen_dt = DateTime.MinValue;
        /// <summary>
        /// идентификаторы запрошенных отчетов
        /// </summary>
        public List<Int32> gen_type = new List<int>();
        /// <summary>
        /// идентификатор последней сгенерированной транзакции
        /// </summary>
        public Int64 reform_tran_id;

        /// <summary>
        /// The first constructor sets these; they are saved as max_fid and min_fid.
        /// </summary>
        public Int64 max_file_id;
        public Int64 min_file_id;

        public UInt32 epvv_mode;

        /// <summary>
        /// Serialized through xml_utils.form_child_elem_value as Boolean.ToString text, True or
        /// False, which Boolean.Parse reads back.
        /// </summary>
        public Boolean autogen_mode = false;
        /// <summary>
        /// конструктор
        /// </summary>
        public RCUserReq4512MakeArch(UInt32 _epvv_mode, DateTime _ref_dt, IList<Int32> _cats, Int64 _max_f_id, Int64 _min_f_id, Boolean _autg) :
            base(RCUserReqVolumeType.RC_USER_REQ_VOLUME_4512, RCUserReqType.RC_USER_REQ_4512_MAKE_ARCH)
        {
            // This constructor fills the generation fields and leaves reform_tran_id at 0. The
            // single-ID constructor below sets only reform_tran_id, so gen_dt stays MinValue and
            // gen_type stays empty.
            gen_dt = _ref_dt;
            // The categories are copied into this object's own list.
            for (int i = 0; i < _cats.Count; i++)
            {
                gen_type.Add(_cats[i]);
            }
            max_file_id = _max_f_id;
            min_file_id = _min_f_id;
            epvv_mode = _epvv_mode;
            autogen_mode = _autg;
        }
        /// <summary>
        /// конструктор
        /// </summary>
        public RCUserReq4512MakeArch(Int64 _ref_tran_id) :
            base(RCUserReqVolumeType.RC_USER_REQ_VOLUME_4512, RCUserReqType.RC_USER_REQ_4512_MAKE_ARCH)
        {
            reform_tran_id = _ref_tran_id;
        }
        /// <summary>
        /// пустой конструктор
        /// </summary>
        public RCUserReq4512MakeArch() :
            base(RCUserReqVolumeType.RC_USER_REQ_VOLUME_4512, RCUserReqType.RC_USER_REQ_4512_MAKE_ARCH)
        {
        }
        /// <summary>
        /// копирующий конструктора
        /// </summary>
        public RCUserReq4512MakeArch(RCUserReq4512MakeArch _other) : base(_other)
        {
            this.gen_dt = _other.gen_dt;
            this.gen_type = _other.gen_type;
            this.max_file_id = _other.max_file_id;
            this.min_file_id = _other.min_file_id;
            this.reform_tran_id = _other.reform_tran_id;
            this.epvv_mode = _other.epvv_mode;
            this.autogen_mode = _other.autogen_mode;
        }
        /// <summary>
        /// распаковка из xml запроса
        /// </summary>
        public override void unpack_from_xml(string _xml_data)
        {
            // Returns early on an empty string, as the upload type does, so a NULL column leaves
            // the defaults in place.
            if (_xml_data == "")
            {
                return;
            }
            XmlDocument rc_xml_doc = new XmlDocument();
            System.IO.StringReader rc_st_reader = new System.IO.StringReader(_xml_data);
            rc_xml_doc.Load(rc_st_reader);

            XmlNode rc_node_req = rc_xml_doc.GetElementsByTagName("RCUserReq4512MakeArch")[0];
            if (rc_node_req == null)
            {
                return;
            }

            for (int i = 0; i < rc_node_req.ChildNodes.Count; i++)
            {
                XmlElement rc_sub_el = rc_node_req.ChildNodes[i] as XmlElement;
                string el_val = rc_sub_el.InnerText;
                // Elements are matched by name, so the order they are written in by get_xml_val
                // does not matter. gen_type may appear many times, and each occurrence is
                // appended.
                if (rc_sub_el.Name == "gen_dt")
                {
                    // The dd_MM_yyyy text written by get_xml_val is handed to
                    // xml_utils.read_date_time_type2.
                    gen_dt = xml_utils.read_date_time_type2(el_val);
                }
                if (rc_sub_el.Name == "gen_type")
                {
                    gen_type.Add(Int32.Parse(el_val.Trim()));
                }
                if (rc_sub_el.Name == "reform_tran_id")
                {
                    reform_tran_id = Int64.Parse(el_val.Trim());
                }
                if (rc_sub_el.Name == "max_fid")
                {
                    max_file_id = Int64.Parse(el_val.Trim());
                }
                if (rc_sub_el.Name == "min_fid")
                {
                    min_file_id = Int64.Parse(el_val.Trim());
                }
                if (rc_sub_el.Name == "epvv_mode")
                {
                    epvv_mode = UInt32.Parse(el_val.Trim());
                }
                if (rc_sub_el.Name == "autogen_mode")
                {
                    autogen_mode = Boolean.Parse(el_val.Trim());
                }
            }
        }
        /// <summary>
        /// переводим варинаты запроса в XML текст
        /// </summary>
        public override string get_xml_val()
        {
            // Every field is written whether or not it was set, so a request from the single-ID
            // constructor still carries gen_dt as MinValue, along with zero file IDs and mode.
            string str_xml_res = "<RCUserReq4512MakeArch>\r\n";

            str_xml_res += "<gen_dt>";
            // No culture is passed, so the current culture formats the digits and calendar. Only
            // the day, month and year are kept.
            str_xml_res += gen_dt.ToString("dd_MM_yyyy");
            str_xml_res += "</gen_dt>\r\n";

            str_xml_res += "<reform_tran_id>";
            str_xml_res += reform_tran_id.ToString();
            str_xml_res += "</reform_tran_id>\r\n";

            str_xml_res += "<max_fid>";
            str_xml_res += max_file_id.ToString();
            str_xml_res += "</max_fid>\r\n";

            str_xml_res += "<epvv_mode>";
            str_xml_res += epvv_mode.ToString();
            str_xml_res += "</epvv_mode>\r\n";

            str_xml_res += "<min_fid>";
            str_xml_res += min_file_id.ToString();
            str_xml_res += "</min_fid>\r\n";

            str_xml_res += xml_utils.form_child_elem_value("autogen_mode", autogen_mode.ToString());

            for (int i = 0; i < gen_type.Count; i++)
            {
                str_xml_res += "<gen_type>";
                str_xml_res += gen_type[i].ToString();
                str_xml_res += "</gen_type>\r\n";
            }

            str_xml_res += "</RCUserReq4512MakeArch>";

            return str_xml_res;
        }

    }
}
