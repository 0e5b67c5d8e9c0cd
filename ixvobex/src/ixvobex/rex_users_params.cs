/*
 * Holds parameter sets for three kinds of 1459-volume user requests, plus a helper that gives a
 * short label for a document type. Each parameter class passes a fixed volume and request type to
 * its base constructor. Each one writes its fields to an XML string with get_xml_val and reads
 * them back with unpack_from_xml. The XML stores list data as paired "date:number" elements, so
 * the date list and the number list in a class must stay the same length to be written together.
 * The copy constructors fill new lists, so a copy and its source never share list instances.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using ixvobex;

namespace ixvobex
{
    /// <summary>
    /// Parameters for a request of type RC_USER_REQ_1459_TO_ABS; the constructor that is used
    /// decides which fields are filled and whether auto_gen is set.
    /// </summary>
    public class RCUserReq1459ToAbs : RCUserReqParamsBase
    {
        /// <summary>
        /// Paired by index with fts_arhc_last_ids; get_xml_val writes date:id pairs only while both
        /// lists have the same count.
        /// </summary>
        public List<DateTime> fts_arch_load_dates = new List<DateTime>();
        public List<long> fts_arhc_last_ids = new List<long>();
        public long fts_arch_id = 0;
        public bool have_dt_docs = true;
        public bool have_sf_docs = true;
        /// <summary>
        /// DateTime.MinValue means "no date"; get_xml_val leaves out the proc_date element in that
        /// case.
        /// </summary>
        public DateTime proc_date = DateTime.MinValue;
        /// <summary>
        /// Set to the moment of construction, so get_xml_val writes an upload_date element unless
        /// this is later set to DateTime.MinValue.
        /// </summary>
        public DateTime upload_date = DateTime.Now;
        public bool auto_gen = false;
        public bool continius_mode = false;
        public int es_count = 0;
        public DateTime we_margin_date = DateTime.MinValue;
        public bool check_out_dt_dir = true;

        public RCUserReq1459ToAbs() : 
            base(RCUserReqVolumeType.RC_USER_REQ_VOLUME_1459, RCUserReqType.RC_USER_REQ_1459_TO_ABS)
        { }

        /// <summary>
        /// Fills the single-archive fields only; both lists stay empty, and proc_date loses its
        /// time of day through .Date.
        /// </summary>
        public RCUserReq1459ToAbs(long _fts_arch_id, int _es_count, DateTime _proc_date, bool _check_out_dt_dir) :
            base(RCUserReqVolumeType.RC_USER_REQ_VOLUME_1459, RCUserReqType.RC_USER_REQ_1459_TO_ABS)
        {
            fts_arch_id = _fts_arch_id;
            es_count = _es_count;
            proc_date = _proc_date.Date;
            check_out_dt_dir = _check_out_dt_dir;
        }

        /// <summary>
        /// Copies both lists element by element, so later changes to the caller's lists do not
        /// reach this object; each load date is cut to midnight, while fts_arch_id stays 0.
        /// </summary>
        public RCUserReq1459ToAbs(List<DateTime> _fts_arch_load_dates, List<long> _fts_arhc_last_ids, int _es_count, 
            DateTime _proc_date, bool _check_out_dt_dir, bool _have_dt_docs, bool _have_sf_docs) :
            base(RCUserReqVolumeType.RC_USER_REQ_VOLUME_1459, RCUserReqType.RC_USER_REQ_1459_TO_ABS)
        {
            have_dt_docs = _have_dt_docs;
            have_sf_docs = _have_sf_docs;

            for (int i = 0; i < _fts_arch_load_dates.Count; i++)
            {
                this.fts_arch_load_dates.Add(_fts_arch_load_dates[i].Date);
            }

            for (int i = 0; i < _fts_arhc_last_ids.Count; i++)
            {
                fts_arhc_last_ids.Add(_fts_arhc_last_ids[i]);
            }

            es_count = _es_count;
            proc_date = _proc_date.Date;
            check_out_dt_dir = _check_out_dt_dir;
        }

        public RCUserReq1459ToAbs(List<long> _fts_arhc_last_ids, DateTime _proc_date, DateTime _margin_date, bool _have_dt_docs, 
            bool _have_sf_docs, bool contin_mode) :
            base(RCUserReqVolumeType.RC_USER_REQ_VOLUME_1459, RCUserReqType.RC_USER_REQ_1459_TO_ABS)
        {
            have_dt_docs = _have_dt_docs;
            have_sf_docs = _have_sf_docs;

            for (int i = 0; i < _fts_arhc_last_ids.Count; i++)
            {
                fts_arhc_last_ids.Add(_fts_arhc_last_ids[i]);
            }

            es_count = 0;
            proc_date = _proc_date.Date;
            we_margin_date = _margin_date.Date;
            auto_gen = true;
            continius_mode = contin_mode;         
        }

        /// <summary>
        /// Field-by-field copy on top of the base copy; both lists are filled anew from the source.
        /// </summary>
        public RCUserReq1459ToAbs(RCUserReq1459ToAbs _other) : base(_other)
        {
            fts_arch_id = _other.fts_arch_id;
            es_count = _other.es_count;
            we_margin_date = _other.we_margin_date;
            proc_date = _other.proc_date.Date;
            check_out_dt_dir = _other.check_out_dt_dir;
            have_dt_docs = _other.have_dt_docs;
            have_sf_docs = _other.have_sf_docs;
            auto_gen = _other.auto_gen;
            continius_mode = _other.continius_mode;

            for (int i = 0; i < _other.fts_arch_load_dates.Count; i++)
            {
                fts_arch_load_dates.Add(_other.fts_arch_load_dates[i]);
            }

            for (int i = 0; i < _other.fts_arhc_last_ids.Count; i++)
            {
                fts_arhc_last_ids.Add(_other.fts_arhc_last_ids[i]);
            }
        }

        public override void unpack_from_xml(string _xml_data)
        {
            // The reset runs before the empty-input return, so even "" leaves proc_date at
            // MinValue, the value get_xml_val treats as absent.
            proc_date = DateTime.MinValue;

            if (_xml_data == "")
                return;

            XmlDocument xml_doc = new XmlDocument();
            // With no resolver, Load does not fetch external DTDs or entities that the text refers
            // to.
            xml_doc.XmlResolver = null;
            System.IO.StringReader sr = new System.IO.StringReader(_xml_data);

            xml_doc.Load(sr);

            // The XmlNodeList indexer returns null when no element has this name, which the next
            // check handles.
            XmlNode x_node = xml_doc.GetElementsByTagName("RCUserReq1459ToAbs")[0];

            if (x_node == null)
                return;

            // Every child must be an element, because the cast throws on text or comment nodes;
            // unknown names are ignored, a repeated scalar element keeps its last value, and list
            // elements append to whatever the lists already hold.
            for (int i = 0; i < x_node.ChildNodes.Count; i++)
            {
                XmlElement xel = (XmlElement)x_node.ChildNodes[i];
                string expN = xel.InnerText.Trim();

                if (xel.Name == "fts_arch_id")
                    fts_arch_id = long.Parse(expN);

                if (xel.Name == "es_count")
                    es_count = int.Parse(expN);

                if (xel.Name == "proc_date")
                    proc_date = xml_utils.read_date_time_type3(expN);

                if (xel.Name == "we_margin_date")
                    we_margin_date = xml_utils.read_date_time_type3(expN);

                if (xel.Name == "upload_date")
                    upload_date = xml_utils.read_date_time_type3(expN);

                // bool.Parse ignores case, so it reads the "True"/"False" that get_xml_val writes
                // with bool.ToString.
                if (xel.Name == "auto_gen")
                    auto_gen = bool.Parse(expN);

                if (xel.Name == "continius_mode")
                    continius_mode = bool.Parse(expN);

                if (xel.Name == "have_dt_docs")
                    have_dt_docs = bool.Parse(expN);

                if (xel.Name == "have_sf_docs")
                    have_sf_docs = bool.Parse(expN);

                if (xel.Name == "check_out_dt_dir")
                {
                    // Only the exact text "true" sets the flag; get_xml_val writes this field in
                    // lower case so that the value survives a round trip.
                    if (expN == "true")
                        check_out_dt_dir = true;
                    else
                        check_out_dt_dir = false;
                }

                if (xel.Name == "arch_day_data")
                {
                    // The layout is a 10-character yyyy-MM-dd date, a colon at index 10, then the
                    // id; for "<date>:42", Substring(11) yields "42".
                    fts_arch_load_dates.Add(xml_utils.read_date_time_type3(expN.Substring(0, 10)));
                    fts_arhc_last_ids.Add(long.Parse(expN.Substring(11)));
                }

                if (xel.Name == "arch_day_data_s")
                    fts_arhc_last_ids.Add(long.Parse(expN));
            }
        }

        public override string get_xml_val()
        {
            string res = "<RCUserReq1459ToAbs>\r\n";

            res += "<fts_arch_id>" + fts_arch_id.ToString() + "</fts_arch_id>\r\n";
            res += "<es_count>" + es_count.ToString() + "</es_count>\r\n";

            // With equal counts the lists are written as pairs; when both are empty, no list
            // element is written at all.
            if (fts_arch_load_dates.Count == fts_arhc_last_ids.Count)
            {
                for (int i = 0; i < fts_arch_load_dates.Count; i++)
                {
                    res += "<arch_day_data>";
                    res += fts_arch_load_dates[i].ToString("yyyy-MM-dd");
                    res += ":" + fts_arhc_last_ids[i].ToString();
                    res += "</arch_day_data>\r\n";
                }
            }
            else
            {
                // Unequal counts: the dates are dropped and only the ids are written, one
                // arch_day_data_s element each.
                for (int i = 0; i < fts_arhc_last_ids.Count; i++)
                {
                    res += "<arch_day_data_s>";
                    res += fts_arhc_last_ids[i].ToString();
                    res += "</arch_day_data_s>\r\n";
                }
            }

            res += "<have_dt_docs>" + have_dt_docs.ToString() + "</have_dt_docs>\r\n";
            res += "<have_sf_docs>" + have_sf_docs.ToString() + "</have_sf_docs>\r\n";
            res += "<auto_gen>" + auto_gen.ToString() + "</auto_gen>\r\n";
            res += "<continius_mode>" + continius_mode.ToString() + "</continius_mode>\r\n";
            res += "<check_out_dt_dir>" + check_out_dt_dir.ToString().ToLower() + "</check_out_dt_dir>\r\n";

            // The optional dates are left out at MinValue, and unpack_from_xml leaves a missing
            // proc_date at MinValue, so the absence survives a round trip.
            if (proc_date != DateTime.MinValue)
            {
                res += "<proc_date>";
                res += proc_date.ToString("yyyy-MM-dd");
                res += "</proc_date>\r\n";
            }

            if (we_margin_date != DateTime.MinValue)
            {
                res += "<we_margin_date>";
                res += we_margin_date.ToString("yyyy-MM-dd");
                res += "</we_margin_date>\r\n";
            }

            if (upload_date != DateTime.MinValue)
            {
                res += "<upload_date>";
                res += upload_date.ToString("yyyy-MM-dd");
                res += "</upload_date>\r\n";
            }

            res += "</RCUserReq1459ToAbs>";

            return res;
        }
    }

    /// <summary>
    /// Parameters for an archive-upload request: processing dates paired by index with per-date
    /// counts, plus two document-kind flags.
    /// </summary>
    public class RCUserReq1459UploadArch : RCUserReqParamsBase
    {
        public List<DateTime> fts_arch_proc_dates = new List<DateTime>();
        public List<long> fts_arhc_es_quants = new List<long>();
        public bool have_dt = false;
        public bool have_sf = false;

        public RCUserReq1459UploadArch() : 
            base(RCUserReqVolumeType.RC_USER_REQ_VOLUME_1459, RCUserReqType.RC_USER_REQ_1459_UPLOAD_ARCH)
        { }

        /// <summary>
        /// Creates one entry whose count is 0, which makes is_autogen return true; cr_dt is stored
        /// with its time of day.
        /// </summary>
        public RCUserReq1459UploadArch(DateTime cr_dt, bool _has_dt, bool _has_sf) :
            base(RCUserReqVolumeType.RC_USER_REQ_VOLUME_1459, RCUserReqType.RC_USER_REQ_1459_UPLOAD_ARCH)
        {
            fts_arch_proc_dates.Add(cr_dt);
            fts_arhc_es_quants.Add(0);

            have_dt = _has_dt;
            have_sf = _has_sf;
        }

        /// <summary>
        /// Decides from the first count only: counts [0, 5] give true, [5, 0] give false, and an
        /// empty list gives false.
        /// </summary>
        public bool is_autogen()
        { 
            if (fts_arhc_es_quants.Count > 0)
            {
                if (fts_arhc_es_quants[0] == 0)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// The SortedList keys are in ascending order, so the dates come out ascending; .Date then
        /// drops the time, so two keys on the same day give two entries with the same date.
        /// </summary>
        public RCUserReq1459UploadArch(SortedList<DateTime, long> proc_dates_and_es_counts, bool _has_dt, bool _has_sf) : 
            base(RCUserReqVolumeType.RC_USER_REQ_VOLUME_1459, RCUserReqType.RC_USER_REQ_1459_UPLOAD_ARCH)
        {
            List<long> counts = new List<long>();
            List<DateTime> dates = new List<DateTime>();

            for (int i = 0; i < proc_dates_and_es_counts.Keys.Count; i++)
            {
                dates.Add(proc_dates_and_es_counts.Keys[i]);
                counts.Add(proc_dates_and_es_counts[proc_dates_and_es_counts.Keys[i]]);
            }

            have_dt = _has_dt;
            have_sf = _has_sf;

            for (int i = 0; i < dates.Count; i++)
            {
                fts_arch_proc_dates.Add(dates[i].Date);
            }

            for (int i = 0; i < counts.Count; i++)
            {
                fts_arhc_es_quants.Add(counts[i]);
            }
        }

        public RCUserReq1459UploadArch(RCUserReq1459UploadArch _other) : base(_other)
        {
            for (int i = 0; i < _other.fts_arch_proc_dates.Count; i++)
            {
                fts_arch_proc_dates.Add(_other.fts_arch_proc_dates[i]);
            }

            for (int i = 0; i < _other.fts_arhc_es_quants.Count; i++)
            {
                fts_arhc_es_quants.Add(_other.fts_arhc_es_quants[i]);
            }

            have_dt = _other.have_dt;
            have_sf = _other.have_sf;
        }

        /// <summary>
        /// Entries are appended to the existing lists without clearing them first; an empty string
        /// or a missing root element changes nothing.
        /// </summary>
        public override void unpack_from_xml(string _xml_data)
        {
            if (_xml_data == "")
                return;

            XmlDocument xml_doc = new XmlDocument();
            xml_doc.XmlResolver = null;
            System.IO.StringReader sr = new System.IO.StringReader(_xml_data);

            xml_doc.Load(sr);

            XmlNode x_node = xml_doc.GetElementsByTagName("RCUserReq1459UploadArch")[0];

            if (x_node == null)
                return;

            for (int i = 0; i < x_node.ChildNodes.Count; i++)
            {
                XmlElement xel = (XmlElement)x_node.ChildNodes[i];
                string expN = xel.InnerText.Trim();

                if (xel.Name == "proc_day_data")
                {
                    // Same "date:number" layout as arch_day_data: 10 date characters, a colon,
                    // then the count from index 11.
                    fts_arch_proc_dates.Add(xml_utils.read_date_time_type3(expN.Substring(0, 10)));
                    fts_arhc_es_quants.Add(long.Parse(expN.Substring(11)));
                }

                if (xel.Name == "have_sf")
                    have_sf = bool.Parse(expN);

                if (xel.Name == "have_dt")
                    have_dt = bool.Parse(expN);
            }
        }

        public override string get_xml_val()
        {
            string res = "<RCUserReq1459UploadArch>\r\n";

            // If the counts differ, no proc_day_data is written at all, and a reader gets both
            // lists empty.
            if (fts_arch_proc_dates.Count == fts_arhc_es_quants.Count)
            {
                for (int i = 0; i < fts_arch_proc_dates.Count; i++)
                {
                    res += "<proc_day_data>";
                    res += fts_arch_proc_dates[i].ToString("yyyy-MM-dd");
                    res += ":" + fts_arhc_es_quants[i].ToString();
                    res += "</proc_day_data>\r\n";
                }
            }


            res += "<have_sf>" + have_sf.ToString() + "</have_sf>\r\n";
            res += "<have_dt>" + have_dt.ToString() + "</have_dt>\r\n";

            res += "</RCUserReq1459UploadArch>";

            return res;
        }
    }

    /// <summary>
    /// Parameters for an archive-reload request: an id, a count and a flag for whether a new name
    /// is generated.
    /// </summary>
    public class RCUserReq1459ReloadArch : RCUserReqParamsBase
    {
        public long tr_kesd_id = 0;
        public int curr_gen_count = 0;
        /// <summary>
        /// Defaults to true, and keeps that value after unpack_from_xml when the element is absent.
        /// </summary>
        public bool to_gen_new_name = true;

        public RCUserReq1459ReloadArch() : 
            base(RCUserReqVolumeType.RC_USER_REQ_VOLUME_1459, RCUserReqType.RC_USER_REQ_1459_RELOAD_ARCH)
        { }

        public RCUserReq1459ReloadArch(long _tr_kesd_id, int _gen_count, bool gen_new_name = true) :
            base(RCUserReqVolumeType.RC_USER_REQ_VOLUME_1459, RCUserReqType.RC_USER_REQ_1459_RELOAD_ARCH)
        {
            tr_kesd_id = _tr_kesd_id;
            curr_gen_count = _gen_count;
            to_gen_new_name = gen_new_name;
        }

        public RCUserReq1459ReloadArch(RCUserReq1459ReloadArch _other) : base(_other)
        {
            tr_kesd_id = _other.tr_kesd_id;
            curr_gen_count = _other.curr_gen_count;
            to_gen_new_name = _other.to_gen_new_name;
        }

        public override void unpack_from_xml(string _xml_data)
        {
            if (_xml_data == "")
                return;

            XmlDocument xml_doc = new XmlDocument();
            xml_doc.XmlResolver = null;
            System.IO.StringReader sr = new System.IO.StringReader(_xml_data);

            xml_doc.Load(sr);

            XmlNode x_node = xml_doc.GetElementsByTagName("RCUserReq1459ReloadArch")[0];

            if (x_node == null)
                return;

            for (int i = 0; i < x_node.ChildNodes.Count; i++)
            {
                XmlElement xel = (XmlElement)x_node.ChildNodes[i];
                string expN = xel.InnerText.Trim();

                if (xel.Name == "to_gen_new_name")
                    to_gen_new_name = (expN == "true");

                if (xel.Name == "tr_kesd_id")
                    tr_kesd_id = long.Parse(expN);

                if (xel.Name == "curr_gen_count")
                    curr_gen_count = int.Parse(expN);

            }
        }

        public override string get_xml_val()
        {
            string res = "<RCUserReq1459ReloadArch>\r\n";

            res += "<tr_kesd_id>" + tr_kesd_id.ToString() + "</tr_kesd_id>\r\n";
            res += "<curr_gen_count>" + curr_gen_count.ToString() + "</curr_gen_count>\r\n";
            res += "<to_gen_new_name>" + to_gen_new_name.ToString().ToLower() + "</to_gen_new_name>\r\n";

            res += "</RCUserReq1459ReloadArch>";

            return res;
        }
    }

    /// <summary>
    /// Maps two EDoc1459InternalType values to fixed short labels; any other value gets the empty
    /// string.
    /// </summary>
    public class EDoc1459Helper
    {
        public static string EDoc1459InternalTypeToStrShort(EDoc1459InternalType _doc)
        {
            string res = "";

            if (_doc == EDoc1459InternalType.DOC_TYPE_1459_IN_DOC_SF)
                return "Стат-Форм";

            if (_doc == EDoc1459InternalType.DOC_TYPE_1459_IN_DOC)
                return "Тамож-Декл";

            return res;
        }

        public EDoc1459Helper()
        {
        }
    }
}
