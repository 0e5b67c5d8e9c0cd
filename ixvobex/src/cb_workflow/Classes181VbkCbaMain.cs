/*
 * Holds in-memory helpers for two workflows. Envelope classes record parsed SMEV envelope files
 * with their type and fields. CbSmevCbaDictionary caches those envelopes and sets of already seen
 * paths so repeated scans can recognise known files; it caps each collection and clears them when
 * the calendar day changes. RCVbk181FlowType maps the 181 flow kinds between numeric codes and
 * string names. CbVbk181ResultOpInfoBase collects the files, archive name and backup paths of one
 * outgoing 181 run and logs them as an event with a short and a long text.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Windows.Forms;
using System.ServiceProcess;
using RcTranCore;
using System.Linq;
using ixvobex;
using ICSharpCode.SharpZipLib.BZip2;
using ICSharpCode.SharpZipLib.GZip;
using ICSharpCode.SharpZipLib.Core;
using System.Security.Cryptography;

namespace cb_workflow
{
    /// <summary>
    /// Common data of one envelope file: full and short path, SMEV timestamp text and type; the
    /// short name is the key under which CbSmevCbaDictionary stores it.
    /// </summary>
    public class CbSmevCbaEnvelopeBase
    {
        /// <summary>
        /// Set only by the single-path constructor; search_elem hands it back through its out
        /// parameter.
        /// </summary>
        public bool is_absolete = false; // - в базу не заносим
        public string short_cba_f_name = "";
        public string full_cba_f_name = "";
        public string st_date_time_smev = "";
        protected EnSmevEnvelopeType envelope_type;


        public CbSmevCbaEnvelopeBase(string full_f_name, string _st_date_time_smev, EnSmevEnvelopeType en_smev_type)
        {
            this.full_cba_f_name = full_f_name;
            this.short_cba_f_name = Path.GetFileName(this.full_cba_f_name);
            this.st_date_time_smev = _st_date_time_smev;
            this.envelope_type = en_smev_type;
        }

        /// <summary>
        /// Marks a path as obsolete with unknown type and no SMEV timestamp;
        /// add_new_absolete_cba_path creates entries this way.
        /// </summary>
        public CbSmevCbaEnvelopeBase(string full_f_name)
        {
            this.full_cba_f_name = full_f_name;
            this.short_cba_f_name = Path.GetFileName(this.full_cba_f_name);
            this.is_absolete = true;
            this.envelope_type = EnSmevEnvelopeType.ENV_SMEV_UNKNOWN;
        }

        /// <summary>
        /// True for exactly three incoming archive response types (ENS 402, ENS 403 and 6952);
        /// every other type, including unknown, gives false.
        /// </summary>
        public bool is_response_440_fns()
        {
            if (this.envelope_type == EnSmevEnvelopeType.ENV_SMEV_IN_ARCH_RESPONSE_ENS_402 ||
                this.envelope_type == EnSmevEnvelopeType.ENV_SMEV_IN_ARCH_RESPONSE_ENS_403 ||
                this.envelope_type == EnSmevEnvelopeType.ENV_SMEV_IN_ARCH_RESPONSE_6952)
                return true;

            return false;
        }

        public EnSmevEnvelopeType get_env_type
        {
            get
            {
                return this.envelope_type;
            }
        }
    }

    /// <summary>
    /// Incoming archive request envelope: adds the archive element name, attachment block name,
    /// client id and request id to the base data.
    /// </summary>
    public class CbSmevCbaInArchRequest : CbSmevCbaEnvelopeBase
    {
        public string element_arch_short_name = "";
        public string att_block_short_name = "";
        public string client_id = "";
        public string element_zapr_id = "";

        public CbSmevCbaInArchRequest(EnSmevEnvelopeType _env_type, string _full_cba_f_path,
            string _client_id, string _elem_short_name, string _att_name, string _st_date_time_smev, string _zapr_id) :
                        base(_full_cba_f_path, _st_date_time_smev, _env_type)
        {
            this.element_arch_short_name = _elem_short_name;
            this.att_block_short_name = _att_name;
            this.client_id = _client_id;
            this.element_zapr_id = _zapr_id;
        }

    }

    /// <summary>
    /// Acknowledgement envelope with the client id it replies to, the request id, result code,
    /// error text and its own timestamp text.
    /// </summary>
    public class CbSmevCbaInAckResponse : CbSmevCbaEnvelopeBase
    {
        public string reply_to_client_id = "";
        public string elem_zapros_id = "";
        public string elem_kod_obr = "";
        public string elem_err_msg = "";
        public string elem_st_date_time = "";

        public CbSmevCbaInAckResponse(EnSmevEnvelopeType _env_type, string _full_cba_f_path, string _reply_to_client_id, string _elem_zaprod_is,
                            string _elem_kod_obr, string _elem_err_msg, string _elem_st_date_time, string _st_date_time_smev) :
                        base(_full_cba_f_path, _st_date_time_smev, _env_type)
        {
            this.reply_to_client_id = _reply_to_client_id;
            this.elem_err_msg = _elem_err_msg;
            this.elem_kod_obr = _elem_kod_obr;
            this.elem_st_date_time = _elem_st_date_time;
            this.elem_zapros_id = _elem_zaprod_is;
        }

    }


    /// <summary>
    /// Reject envelope whose type is always ENV_SMEV_REQUEST_REJECT, whatever the caller passes.
    /// </summary>
    public class CbSmevCbaInReject : CbSmevCbaEnvelopeBase
    {
        public string reply_to_client_id = "";
        public string response_msg = "";

        public CbSmevCbaInReject(string _full_cba_f_path, string _reply_to_client_id, string _response_msg, string _st_date_smev_smev) :
                        base(_full_cba_f_path, _st_date_smev_smev, EnSmevEnvelopeType.ENV_SMEV_REQUEST_REJECT)
        {
            this.reply_to_client_id = _reply_to_client_id;
            this.response_msg = _response_msg;
        }

    }

    // - пока все локально
    public class CbSmevCbaDictionary
    {
        /// <summary>
        /// Only a switch from enabled to disabled calls reset; turning it on, or off a second time,
        /// changes nothing else.
        /// </summary>
        public void set_enabled(bool _is_enabled)
        {
            bool old_val = this.is_enabled;
            this.is_enabled = _is_enabled;

            if (!_is_enabled && old_val)
            {
                reset();
            }

        }

        // - несколько наборов, каждый раз заново
        public void add_attachement_dir(string dt_dir_path)
        {
            // - выключен
            if (!this.is_enabled)
                return;

            // - контролируем размер-чтобы не было переполнения
            if (this.in_dir_attachments.Count > 900000)
                return;

            // Once a collection holds more than 900000 entries new paths are dropped silently; the
            // check runs before the add, so the largest size is 900001.
            this.in_dir_attachments.Add(dt_dir_path);
        }

        public bool dir_path_exists(string dt_dir_path)
        {
            // - выключен
            if (!this.is_enabled)
                return false;

            // Matching is by exact string; while disabled every path is reported as unknown.
            if (this.in_dir_attachments.Contains(dt_dir_path))
                return true;

            return false;
        }

        public void add_cba_msg_out_path(string new_path)
        {
            // - выключен
            if (!this.is_enabled)
                return;

            // - контролируем размер-чтобы не было переполнения
            if (this.out_xml_cba_messages.Count > 900000)
                return;

            this.out_xml_cba_messages.Add(new_path);
        }

        public bool cba_out_msg_path_exists(string dt_dir_path)
        {
            // - выключен
            if (!this.is_enabled)
                return false;

            return this.out_xml_cba_messages.Contains(dt_dir_path);
        }

        // --- 
        public bool sfr2207_in_cba_files_exists(string cba_f_path)
        {
            // The sfr2207 and notar234 sets ignore is_enabled; each lookup or add first runs the
            // day check, so the first call on a new calendar day empties the set before using it.
            this.check_search_time_sfr2207();

            return this.sfr2207_in_xml_cba_files.Contains(cba_f_path);
        }

        public void add_sfr2207_in_cba_files(string new_path)
        {
            this.check_search_time_sfr2207();
            // - контролируем размер-чтобы не было переполнения
            if (this.sfr2207_in_xml_cba_files.Count > 900000)
                return;

            this.sfr2207_in_xml_cba_files.Add(new_path);
        }

        public void remove_sfr2207_in_cba_files(string new_path)
        {
            // Removal skips both the day check and the size cap.
            this.sfr2207_in_xml_cba_files.Remove(new_path);
        }

        protected void check_search_time_sfr2207()
        {
            // The first call only records the time; afterwards any call whose date differs from
            // the previous call's date clears the set, so calls at 23:59 and at 00:01 the next day
            // clear it.
            if (this.last_search_time_sfr2207 == DateTime.MinValue)
            {
                this.last_search_time_sfr2207 = DateTime.Now;
                return;
            }

            // - другие сутки? чистим ненужные данные
            if (this.last_search_time_sfr2207.Date != DateTime.Now.Date)
            {
                this.sfr2207_in_xml_cba_files.Clear();
            }

            this.last_search_time_sfr2207 = DateTime.Now;
        }

        // --- 243 - ГНИ
        public bool notar234_in_cba_files_exists(string cba_f_path)
        {
            // notar234 follows the same daily rule as sfr2207 with its own timestamp.
            this.check_search_time_notar234();

            return this.notar234_in_xml_cba_files.Contains(cba_f_path);
        }

        public void add_notar234_in_cba_files(string new_path)
        {
            this.check_search_time_notar234();
            // - контролируем размер-чтобы не было переполнения
            if (this.notar234_in_xml_cba_files.Count > 900000)
                return;

            this.notar234_in_xml_cba_files.Add(new_path);
        }

        public void remove_notar234_in_cba_files(string new_path)
        {
            this.notar234_in_xml_cba_files.Remove(new_path);
        }

        protected void check_search_time_notar234()
        {
            if (this.last_search_time_notar234 == DateTime.MinValue)
            {
                this.last_search_time_notar234 = DateTime.Now;
                return;
            }

            // - другие сутки? чистим ненужные данные
            if (this.last_search_time_notar234.Date != DateTime.Now.Date)
            {
                this.notar234_in_xml_cba_files.Clear();
            }

            this.last_search_time_notar234 = DateTime.Now;
        }

        // ---
        protected void reset()
        {
            // Clears the envelope map and both path sets; the sfr2207 and notar234 sets are left
            // alone.
            this.elems.Clear();
            this.in_dir_attachments.Clear();
            this.out_xml_cba_messages.Clear();
        }

        public CbSmevCbaEnvelopeBase search_elem(string full_cba_path, out bool is_absolete)
        {
            is_absolete = false;
            // - выключен
            if (!this.is_enabled)
                return null;

            // Only search_elem runs the daily check for elems, in_dir_attachments and
            // out_xml_cba_messages; the add methods do not, so old entries stay until the next
            // search on a new day.
            if (this.last_search_time == DateTime.MinValue)
            {
                this.last_search_time = DateTime.Now;
            }
            else
            {
                // - другие сутки? чистим ненужные данные
                if (this.last_search_time.Date != DateTime.Now.Date)
                {
                    this.reset();
                }
                this.last_search_time = DateTime.Now;
            }

            string short_name = Path.GetFileName(full_cba_path);
            // The map is keyed by short name, but an entry counts only when its full path matches
            // too: with a/x.xml cached, a search for b/x.xml returns null and is_absolete false.
            if (this.elems.ContainsKey(short_name))
            {
                CbSmevCbaEnvelopeBase env = this.elems[short_name];
                if (env.full_cba_f_name == full_cba_path)
                {
                    is_absolete = env.is_absolete;
                    return env;
                }
            }

            return null;
        }

        public void add_new_absolete_cba_path(string full_cba_path)
        {
            // - выключен
            if (!this.is_enabled)
                return;

            // - контролируем размер-чтобы не было переполнения
            if (this.elems.Count > 900000)
                return;

            CbSmevCbaEnvelopeBase new_smev_env = new CbSmevCbaEnvelopeBase(full_cba_path);
            // Assignment by key replaces any envelope already stored under the same short name.
            this.elems[new_smev_env.short_cba_f_name] = new_smev_env;
        }

        public bool try_add_new_envelope(CbSmevCbaEnvelopeBase env_base)
        {
            // - выключен
            if (!this.is_enabled)
                return false;

            // - контролируем размер-чтобы не было переполнения
            if (this.elems.Count > 900000)
                return false;
  
            // Same replace rule; false means the cache is off or full, not that the envelope was
            // already present.
            this.elems[env_base.short_cba_f_name] = env_base;

            return true;
        }

        // --
        protected SortedSet<string> in_dir_attachments = new SortedSet<string>();
        /// <summary>
        /// Envelopes by short file name; the two sets beside it hold attachment folders and
        /// outgoing message paths already seen.
        /// </summary>
        protected SortedDictionary<string, CbSmevCbaEnvelopeBase> elems = new SortedDictionary<string, CbSmevCbaEnvelopeBase>();
        protected SortedSet<string> out_xml_cba_messages = new SortedSet<string>();
        /// <summary>
        /// Starts enabled; only set_enabled changes it.
        /// </summary>
        protected bool is_enabled = true;
        // - для кэширования xml-оболочек отправки запросов в СФР 2207
        // - безумно много запросов
        // - список обнуляем то каждые сутки
        protected SortedSet<string> sfr2207_in_xml_cba_files = new SortedSet<string>();
        protected SortedSet<string> notar234_in_xml_cba_files = new SortedSet<string>();
        protected DateTime last_search_time_sfr2207 = DateTime.MinValue;
        protected DateTime last_search_time_notar234 = DateTime.MinValue;
        protected DateTime last_search_time = DateTime.MinValue;

        // - обработка локального кэша для ускорения работы
    }

    /// <summary>
    /// Codes 1, 2, 3 and 10 name the flow kinds; a new object defaults to PSVBK (2).
    /// </summary>
    public class RCVbk181FlowType
    {
        public const uint EVBK181_TYPE_UKVBK  = 1;
        public const uint EVBK181_TYPE_PSVBK  = 2;
        public const uint EVBK181_TYPE_ZVBK   = 3;
        public const uint EVBK181_TYPE_VBK_IN = 10;

        public uint val = EVBK181_TYPE_PSVBK;

        /// <summary>
        /// Code 10 maps to the combined name "PSVBK/ZVBK"; any code not listed maps to an empty
        /// string.
        /// </summary>
        public static string FromIntToStr(uint _val)
        {
            if (_val == RCVbk181FlowType.EVBK181_TYPE_ZVBK)
                return "ZVBK";
            if (_val == RCVbk181FlowType.EVBK181_TYPE_PSVBK)
                return "PSVBK";
            if (_val == RCVbk181FlowType.EVBK181_TYPE_UKVBK)
                return "UKVBK";
            if (_val == RCVbk181FlowType.EVBK181_TYPE_VBK_IN)
                return "PSVBK/ZVBK";

            return "";
        }

        /// <summary>
        /// With include_in the list is UKVBK and PSVBK/ZVBK; without it, UKVBK, PSVBK and ZVBK.
        /// </summary>
        public static List<string> enum_str_values(bool include_in = false)
        {
            List<string> vals = new List<string>();
            vals.Add(RCVbk181FlowType.FromIntToStr(EVBK181_TYPE_UKVBK));

            if (include_in)
            {
                vals.Add(RCVbk181FlowType.FromIntToStr(EVBK181_TYPE_VBK_IN));
                return vals;
            }

            vals.Add(RCVbk181FlowType.FromIntToStr(EVBK181_TYPE_PSVBK));
            vals.Add(RCVbk181FlowType.FromIntToStr(EVBK181_TYPE_ZVBK));

            return vals;
        }

        /// <summary>
        /// Strings are compared exactly against FromIntToStr; the four names differ, so at most one
        /// check matches, and a string matching none, an empty one included, keeps the default
        /// PSVBK.
        /// </summary>
        public RCVbk181FlowType(string st_val)
        {
            if (st_val == RCVbk181FlowType.FromIntToStr(EVBK181_TYPE_ZVBK))
                this.val = EVBK181_TYPE_ZVBK;
            if (st_val == RCVbk181FlowType.FromIntToStr(EVBK181_TYPE_PSVBK))
                this.val = EVBK181_TYPE_PSVBK;
            if (st_val == RCVbk181FlowType.FromIntToStr(EVBK181_TYPE_UKVBK))
                this.val = EVBK181_TYPE_UKVBK;
            if (st_val == RCVbk181FlowType.FromIntToStr(EVBK181_TYPE_VBK_IN))
                this.val = EVBK181_TYPE_VBK_IN;
        }

        public RCVbk181FlowType(uint _val)
        {
            this.val = _val;
        }

        public RCVbk181FlowType(RCVbk181FlowType other)
        {
            this.val = other.val;
        }

        public string to_str()
        {
            return RCVbk181FlowType.FromIntToStr(this.val);
        }
    }


    /// <summary>
    /// Collects the results of one outgoing 181 run for the event written by race_event.
    /// </summary>
    public class CbVbk181ResultOpInfoBase
    {
        protected RCVbk181FlowType vbk_flow_name;

        /// <summary>
        /// Both file setters append to the lists instead of replacing them.
        /// </summary>
        public void set_proc_in_files(List<string> _in_files)
        {
            for (int ii = 0; ii < _in_files.Count; ii++)
            {
                this.proc_in_files.Add(_in_files[ii]);
            }
        }

        public void set_cached_in_files(List<string> _in_cached_files)
        {
            for (int ii = 0; ii < _in_cached_files.Count; ii++)
            {
                this.cached_in_files.Add(_in_cached_files[ii]);
            }
        }

        /// <summary>
        /// Keeps a copy of the flow type, so later changes to the caller's object do not reach this
        /// record.
        /// </summary>
        public void set_cached_tran_file(RCVbk181FlowType _vbk_flow_type, string f_path)
        {
            this.vbk_flow_name = new RCVbk181FlowType(_vbk_flow_type);
            this.tr_arch_cach_path = f_path;
        }

        public void set_epvv_mini_report(String _st)
        {
            this.epvv_mini_info = _st;
        }

        /// <summary>
        /// Only the file name part is kept; get_transfer_arch_short_fname can also drop its
        /// extension.
        /// </summary>
        public void set_cached_arch_file(string f_path)
        {
            // - имя арх-файла не полное
            this.arj_flow_name = Path.GetFileName(f_path);
        }

        /// <summary>
        /// Returns new lists: a copy of cached_in_files, and one entry with tr_arch_cach_path,
        /// which is an empty string if set_cached_tran_file was never called.
        /// </summary>
        public void get_cached_files_to_backup(out List<string> source_files_to_backup, out List<string> archs_to_backup)
        {
            source_files_to_backup = new List<string>();
            for (int ii = 0; ii < this.cached_in_files.Count; ii++)
            {
                source_files_to_backup.Add(this.cached_in_files[ii]);
            }

            archs_to_backup = new List<string>();
            archs_to_backup.Add(this.tr_arch_cach_path);
        }

        /// <summary>
        /// Only one archive backup path is kept and a second call replaces it; source file backup
        /// paths accumulate instead.
        /// </summary>
        public void add_res_arch_backup_path(string full_backup_tr_arch_path)
        {
            this.backup_tr_file = full_backup_tr_arch_path;
        }

        public void add_source_file_backup_path(string full_backup_source_file_path)
        {
            this.backup_in_files.Add(full_backup_source_file_path);
        }

        public string get_transfer_arch_short_fname(bool include_extension = true)
        {
            if (!include_extension)
            {
                return Path.GetFileNameWithoutExtension(this.arj_flow_name);
            }

            return this.arj_flow_name;
        }

        // и запись события
        private string get_short_info()
        {
            // Without a flow type the type name in the short text stays empty.
            string str_type = "";
            if (this.vbk_flow_name != null)
            {
                str_type = this.vbk_flow_name.to_str();
            }

            return "Отчетность \"" + str_type + "\"-исходящие (181-И), обработано входных файлов - " +
                                this.proc_in_files.Count.ToString() + "...";
        }

        public string get_long_info()
        {
            string res_txt = this.get_short_info();
            // The short text ends with "...", and those three characters are cut off before the
            // colon and numbered lists are appended: with 2 processed files the first line ends
            // "обработано входных файлов - 2:" and is followed by "   1) …" and "   2) …".
            string orig_start_txt = res_txt.Substring(0, res_txt.Length - 3);
            string start_txt = orig_start_txt + ":\r\n";


            for (int ii = 0; ii < this.proc_in_files.Count; ii++)
            {
                start_txt += "   " + (ii + 1).ToString() + ") " + this.proc_in_files[ii] + "\r\n";
            }

            start_txt += "Список файлов, подготовленный на упаковку в архив и отправку:\r\n";
            for (int ii = 0; ii < this.cached_in_files.Count; ii++)
            {
                start_txt += "   " + (ii + 1).ToString() + ") " + Path.GetFileName(this.cached_in_files[ii]) + "\r\n";
            }

            // UKVBK gets the plain archive wording; every other flow type gets the transfer
            // wording.
            if (this.vbk_flow_name.val == RCVbk181FlowType.EVBK181_TYPE_UKVBK)
            {
                start_txt += "Сформирован архив с именем - " + this.arj_flow_name + ".\r\n";
            }
            else
            {
                start_txt += "Сформирован архив на трасфер с именем - " + this.arj_flow_name + ".\r\n";
            }
            
            start_txt += this.epvv_mini_info + "\r\n";
            start_txt += "Путь к файлу транспортного архива (кэш RCollector): " + this.tr_arch_cach_path + "\r\n";

            // Backup sections appear only once a backup path has been recorded.
            if (this.backup_tr_file != "")
            {
                start_txt += "Путь к файлу бэкапа транспортного архива:\r\n";
                start_txt += "    " + this.backup_tr_file + "\r\n";
            }

            if (this.backup_in_files.Count > 0)
            {
                start_txt += "Путь к файлам бэкапа содержимого архива:\r\n";
                for (int ii = 0; ii < this.backup_in_files.Count; ii++)
                {
                    start_txt += "   " + (ii + 1).ToString() + ") " + this.backup_in_files[ii] + "\r\n";
                }
            }

            return start_txt;
        }

        /// <summary>
        /// Logs one INFO event carrying both the short and the long text.
        /// </summary>
        public void race_event(RCWorkContext _wc)
        {
            new REventContext(_wc, ELogLevel.UA_LOG_INFO, this.get_short_info(), this.get_long_info()).log();
        }

        /// <summary>
        /// proc_in_files are the processed inputs counted in the short text; cached_in_files are
        /// the files prepared for packing and for source backup.
        /// </summary>
        protected List<string> proc_in_files = new List<string>();
        protected List<string> cached_in_files = new List<string>();
        protected string arj_flow_name = "";
        protected string tr_arch_cach_path = "";
        protected string epvv_mini_info = "";

        // - после бэкапа когда основной транспортный архив был раззипован
        protected List<string> backup_in_files = new List<string>();
        /// <summary>
        /// Stays empty until add_res_arch_backup_path is called, which also hides that section of
        /// the long text.
        /// </summary>
        protected string backup_tr_file = "";

    }
}
