/*
 * Holds a per-document table of text macros and their values, and expands them inside templates
 * such as output file names and folder paths. Every constructor first seeds defaults through
 * base_init, then overwrites some entries from a form tag, a file name or request data. The set_*
 * methods fill further entries as processing learns more. replace_form_macroses then substitutes
 * the stored values into a template string, with special handling that drops an empty path segment
 * or dotted field. Values live in two parallel lists managed by set_val, get_val and key_exist,
 * while a few dates and a flag sit in separate fields with plain getters.
 */
using System.Collections.Generic;
using System;

namespace ixvobex
{
    /// <summary>
    /// Keys in the table are the full token text, angle brackets included, so a key can be passed
    /// straight to string.Replace. A value stays in the table until it is overwritten, because no
    /// code here removes entries.
    /// </summary>
    public class RCRuntimeStore
    {
        /// <summary>
        /// Each constant below is both a token that may appear in a template and the key under
        /// which its value is stored. base_init seeds most of them and replace_form_macroses
        /// expands most of them.
        /// </summary>
        public const string RT_MACR_FNS_NALOG_NUMBER = "<FNS_NALOG_NUMBER>";
        public const string RT_MACR_FSFM_ZAPR = "<FSFM_ZAPR>";

        public const string RT_MACR_FNS_ROOT_DOC = "<FNS_ROOT_FNAME>";
        public const string RT_MACR_FNS_ROOT_DATE = "<FNS_ROOT_DATE>";
        public const string RT_MACR_FNS_ROOT_DATE_yyyy = "<FNS_ROOT_YEAR>";
        public const string RT_MACR_FNS_ROOT_DATE_MM = "<FNS_ROOT_MONTH>";

        public const string RT_MACR_FNS_TRANSP_DOC = "<FNS_ARCH_FNAME>";
        public const string RT_MACR_FSFM_ARCH = "<FSFM_ARCH_FNAME>";

        /// <summary>
        /// This token has no entry of its own; replace_form_macroses fills it with the value stored
        /// under RT_MACR_FNS_NALOG_NUMBER.
        /// </summary>
        public const string RT_MACR_FNS_4512_UNC = "<FNS_CNUM>";

        public const string RT_MACR_FTS_ROOT_ARCH = "<FTS_ARCH_FNAME>";
        public const string RT_MACR_FTS_ROOT_DATE = "<FTS_ROOT_DATE>";
        public const string RT_MACR_FTS_ROOT_DATE_MM = "<FTS_ROOT_MONTH>";
        public const string RT_MACR_FTS_ROOT_DATE_yyyy = "<FTS_ROOT_YEAR>";

        public const string RT_MACR_KYC_ROOT_DATE = "<KYC_ROOT_DATE>";
        public const string RT_MACR_KYC_ARCH_FNAME = "<KYC_ARCH_FNAME>";

        public const string RT_MACR_P5_MSG_DATE = "<P5_MSG_DATE>";
        public const string RT_MACR_P5_MSG_TIME = "<P5_MSG_TIME>";
        public const string RT_MACR_P5_KVIT_ORD = "<P5_KVIT_ORD>";
        public const string RT_MACR_P5_KVIT_NAME = "<P5_KVIT_NAME>";
        public const string RT_MACR_P5_KVIT_DATE = "<P5_KVIT_DATE>";
        public const string RT_MACR_P5_KVIT_TIME = "<P5_KVIT_TIME>";
        public const string RT_MACR_P5_MSG_GUID = "<P5_MSG_GUID>";

        public const string RT_MACR_5930_ROOT_ES = "<5930_ROOT_ES>";
        public const string RT_MACR_5930_ROOT_DATE = "<5930_ROOT_DATE>";
        public const string RT_MACR_5930_ROOT_CF = "<5930_ROOT_CF>";
        public const string RT_MACR_5930_DOC_DATE = "<5930_DOC_DATE>";
        public const string RT_MACR_5930_CF = "<5930_CF>";

        public const string RT_MACR_AZV_KVIT_DATE = "<KVIT_DATE>";
        public const string RT_MACR_AZV_KVIT_TIME = "<KVIT_TIME>";
        public const string RT_MACR_AZV_ROOT_DOC = "<ROOT_DOC>";
        public const string RT_MACR_AZV_REQ_ID = "<REQ_ID>";
        public const string RT_MACR_AZV_ARCH_NAME = "<ARCH_FNAME>";
        public const string RT_MACR_AZV_ROOT_MSG_DATE = "<ROOT_MSG_DATE>";
        public const string RT_MACR_AZV_ROOT_MSG_TIME = "<ROOT_MSG_TIME>";

        /// <summary>
        /// Empty by default. In that case replace_form_macroses drops a whole backslash-enclosed
        /// path segment holding this token instead of leaving a doubled separator.
        /// </summary>
        public const string RT_MACR_AZV_TEST_FLOW = "<TEST_NODE>";

        public const string RT_MACR_VPBR_GUID = "<GUID>";
        public const string RT_MACR_VPBR_GUID_ST = "<GUID_ST>";

        public const string RT_MACR_CRT_NUM = "<CRT_NUM>";
        public const string RT_MACR_CRT_NUM_ALW = "<CRT_NUM_ALW>";

        public const string RT_MACR_SUBDIR = "<SUB_DIR>";

        public const string RT_MACR_P5_MSG_SUBJ = "<P5_MSG_SUBJ>";
        /// <summary>
        /// Alternate token for the same value as RT_MACR_P5_MSG_SUBJ. Only that one is stored, and
        /// both tokens are filled from it during expansion.
        /// </summary>
        public const string RT_MACR_P5_MSG_SUBJ2 = "<SUBJ>";
        public const string RT_MACR_P5_MSG_REGN = "<P5_MSG_REGN>";
        public const string RT_MACR_P5_MSG_IPK = "<P5_MSG_IPK>";
        /// <summary>
        /// Alternate token filled from the value stored under RT_MACR_P5_MSG_IPK, the same way as
        /// the subject alias above.
        /// </summary>
        public const string RT_MACR_P5_MSG_IPK2 = "<IPK>";

        public const string RT_MACR_4512_ES_CAT = "<ES_CAT>";

        public const string RT_MACT_NBKI_OUT_FNAME = "<NBKI_FNAME>";
        public const string RT_MACT_NBKI_BACKUP_DIR = "<NBKI_BACKUP_DIR>";
        public const string RT_MACT_NBKI_TICKET_FNAME = "<TICKET_FNAME>";

        public const string RT_MACR_NOTAR_REQ_DATE = "<NOT234_REQ_DATE>";
        public const string RT_MACR_NOTAR_REQ_GUID = "<NOT234_REQ_ID>";

        /// <summary>
        /// Returns a fixed Russian description for a subset of macro names, including three literal
        /// names that have no constant. Any other name, such as the FNS, FTS, KYC, 5930 and form
        /// macros, yields an empty string, so callers can read "" as "no description". Matching is
        /// exact and case-sensitive: "&lt;5.IRD&gt;" gets no text, only the literal "&lt;#.IRD&gt;"
        /// does.
        /// </summary>
        public static string get_macr_description(string rt_macr_name)
        {
            if (rt_macr_name == RT_MACR_AZV_ROOT_MSG_DATE)
            {
                return "Дата входящего сообщения c запросом Банка России (ЕПВВ) в сторону КО ";
            }
            else if (rt_macr_name == RT_MACR_AZV_ROOT_MSG_TIME)
            {
                return "Время входящего сообщения c запросом Банка России (ЕПВВ) в сторону КО ";
            }
            else if (rt_macr_name == RT_MACR_AZV_ROOT_DOC)
            {
                return "Имя файла запроса выписок (без расширения)";
            }
            else if (rt_macr_name == RT_MACR_AZV_REQ_ID)
            {
                return "Идентификатор запроса (22 цифры с лидирующими нулями)";
            }
            else if (rt_macr_name == RT_MACR_AZV_KVIT_DATE)
            {
                return "Дата направления квитанции от ЦБ";
            }
            else if (rt_macr_name == RT_MACR_AZV_KVIT_TIME)
            {
                return "Время направления квитанции от ЦБ";
            }
            else if (rt_macr_name == RT_MACR_AZV_ARCH_NAME)
            {
                return "Имя архивного файла от КО в сторону ЦБ (без расшир.)";
            }
            else if (rt_macr_name == RT_MACR_P5_MSG_DATE)
            {
                return "Дата отправки исходящего сообщения (от КО) на ЕПВВ";
            }
            else if (rt_macr_name == RT_MACR_P5_MSG_TIME)
            {
                return "Время отправки исходящего сообщения (от КО) на ЕПВВ";
            }
            else if (rt_macr_name == RT_MACR_P5_KVIT_ORD)
            {
                return "Двузначный п-п номер статуса";
            }
            else if (rt_macr_name == RT_MACR_P5_KVIT_NAME)
            {
                return "Текст статуса (латиница)";
            }
            else if (rt_macr_name == RT_MACR_P5_KVIT_DATE)
            {
                return "Дата статуса";
            }
            else if (rt_macr_name == RT_MACR_P5_KVIT_TIME)
            {
                return "Время статуса";
            }
            else if (rt_macr_name == RT_MACR_VPBR_GUID)
            {
                return "GUID - произвольная, уникальная строка в формате xxxxxxxx-xxxx-xxxx-xxxx-xxxxxxxxxxxx";
            }
            else if (rt_macr_name == RT_MACR_VPBR_GUID_ST)
            {
                return "GUID - произвольная, уникальная строка в формате xxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxx";
            }
            else if (rt_macr_name == RT_MACR_CRT_NUM)
            {
                return "Порядковый номер сертификата - подставляется при количестве сертификатов - от двух";
            }
            else if (rt_macr_name == RT_MACR_CRT_NUM_ALW)
            {
                return "Порядковый номер сертификата";
            }
            else if (rt_macr_name == RT_MACR_SUBDIR)
            {
                return "Имя папки в которой находятся файлы ЭС";
            }
            else if (rt_macr_name == RT_MACR_P5_MSG_GUID)
            {
                return "GUID отправленного сообщения (от КО) на ЕПВВ";
            }
            else if (rt_macr_name == "<#.IRD>")
            {
                return "уникальный счетчик в течении суток, #-ширина поля доп.нулями (пример <5.IRD>)";
            }
            else if (rt_macr_name == "<RES_NAME>")
            {
                return "Имя входного файла (без расширения)";
            }
            else if (rt_macr_name == "<RES_EXT>")
            {
                return "Расширение входного файла";
            }

            return "";
        }

        /// <summary>
        /// Seeds every key that replace_form_macroses reads, mostly with placeholder text, so an
        /// unset value shows up as recognizable "..._UNKNOWN"-style text instead of the raw token.
        /// Each constructor calls this first, and set_val overwrites in place, so later constructor
        /// calls replace these defaults without adding duplicate keys. Calling it again afterwards
        /// would reset them. Instance field initializers run before any constructor body, so
        /// key_names and key_values already exist here.
        /// </summary>
        protected void base_init()
        {
            set_val("<FORM_VAL>", "FormV_Unknown");
            set_val("<FORM_ALIAS>", "FormA_Unknown");

            // The numbered form constants need defaults because replace_form_macroses reads them
            // with gen_exc set. A missing one would make that call throw.
            for (int i = 1; i <= 9; ++i)
            {
                string _act_macr_name = "<FORM_C" + i.ToString() + ">";
                set_val(_act_macr_name, "FormC" + i.ToString() + "_Unknown");
            }

            set_val("<FORM_DIR>", "DIR_UNKNOWN");
            set_val(RT_MACR_FNS_ROOT_DOC, "ROOT_DOC_UNKNOWN");
            set_val(RT_MACR_FNS_NALOG_NUMBER, "NALOG_NUMBER_UNKNOWN");
            set_val(RT_MACR_FSFM_ZAPR, "FSFM_ZAPR_UNKNOWN");
            set_val(RT_MACR_FNS_TRANSP_DOC, "ARCH_FILE_UNKNOWN");
            set_val(RT_MACR_FNS_ROOT_DATE, "ROOT_DATE_UNKNOWN");
            set_val(RT_MACR_FNS_ROOT_DATE_MM, "ROOT_DATE_MM_UNK");
            set_val(RT_MACR_FNS_ROOT_DATE_yyyy, "ROOT_DATE_yyyy_UNK");

            set_val(RT_MACR_FTS_ROOT_ARCH, "ARCH_FILE_UNKNOWN");
            set_val(RT_MACR_FTS_ROOT_DATE, "ROOT_DATE_UNKNOWN");
            set_val(RT_MACR_FTS_ROOT_DATE_MM, "ROOT_DATE_MM_UNK");
            set_val(RT_MACR_FTS_ROOT_DATE_yyyy, "ROOT_DATE_yyyy_UNK");

            set_val(RT_MACR_KYC_ROOT_DATE, "ROOT_DATE_UNKNOWN");
            set_val(RT_MACR_KYC_ARCH_FNAME, "ARCH_FILE_UNKNOWN");

            set_val(RT_MACR_P5_MSG_DATE, "MSG_DATE_UNKN");
            set_val(RT_MACR_P5_MSG_TIME, "MSG_TIME_UNKN");
            set_val(RT_MACR_P5_KVIT_NAME, "UNKNOWN");
            // These zero defaults have the same widths as the values set_p5_kvit_params writes:
            // two digits, an eight-digit date and a six-digit time.
            set_val(RT_MACR_P5_KVIT_ORD, "00");
            set_val(RT_MACR_P5_KVIT_DATE, "00000000");
            set_val(RT_MACR_P5_KVIT_TIME, "000000");
            set_val(RT_MACR_P5_MSG_GUID, "GUID_UNKN");

            set_val(RT_MACR_P5_MSG_SUBJ, "SUBJ_UNKN");
            set_val(RT_MACR_P5_MSG_REGN, "REGN_NULL");
            set_val(RT_MACR_P5_MSG_IPK, "IPK_NULL");

            set_val(RT_MACR_5930_ROOT_DATE, "ROOT_5930DT_UNKN");
            set_val(RT_MACR_5930_DOC_DATE, "5930DT_UNKN");
            set_val(RT_MACR_5930_CF, "CF_UNKN");
            set_val(RT_MACR_5930_ROOT_CF, "ROOT_CF_UNKN");
            set_val(RT_MACR_5930_ROOT_ES, "ROOT_FILE_UNKN");

            set_val(RT_MACR_AZV_REQ_ID, "REQ_ID_UNKN");
            set_val(RT_MACR_AZV_ROOT_DOC, "ROOT_DOC_UNKN");
            set_val(RT_MACR_AZV_KVIT_DATE, "KVT_DT_UNKN");
            set_val(RT_MACR_AZV_KVIT_TIME, "KVT_TIME_UNKN");
            set_val(RT_MACR_AZV_ARCH_NAME, "ARCH_UNKN");
            set_val(RT_MACR_FSFM_ARCH, "ARCH_UNKN");
            set_val(RT_MACR_AZV_ROOT_MSG_DATE, "ROOT_DT_UNKN");
            set_val(RT_MACR_AZV_ROOT_MSG_TIME, "ROOT_TIME_UNKN");
            // Empty means "not a test flow"; see the segment removal in replace_form_macroses.
            set_val(RT_MACR_AZV_TEST_FLOW, "");

            set_val(RT_MACR_4512_ES_CAT, "UNKN");

            set_val(RT_MACT_NBKI_BACKUP_DIR, "DIR_UNKN");
            set_val(RT_MACT_NBKI_OUT_FNAME, "FNAME_UNKN");
            set_val(RT_MACT_NBKI_TICKET_FNAME, "TICKET_UNKN");

            set_val(RT_MACR_NOTAR_REQ_DATE, "DATE_UNKN");
            set_val(RT_MACR_NOTAR_REQ_GUID, "ID_UNKN");

            // One GUID is made per instance and stored twice, hyphenated and with hyphens stripped
            // (36 characters becoming 32). Both tokens therefore name the same identifier.
            string _vpbr_guid = System.Guid.NewGuid().ToString();

            set_val(RT_MACR_VPBR_GUID, _vpbr_guid);
            set_val(RT_MACR_VPBR_GUID_ST, _vpbr_guid.Replace("-", ""));

            // With both set to "1", a template expanded before set_crt_num is called gets "1" for
            // the optional and the always-present certificate number.
            set_val(RT_MACR_CRT_NUM, "1");
            set_val(RT_MACR_CRT_NUM_ALW, "1");
        }

        /// <summary>
        /// Parallel lists: the name at index i belongs to the value at index i. Only set_val adds
        /// to them, one entry to each list at a time, so their lengths stay equal and each name
        /// occurs once.
        /// </summary>
        protected List<string> key_names = new List<string>();
        protected List<string> key_values = new List<string>();
        /// <summary>
        /// Form name used only in the exception text from get_val. It stays empty unless a
        /// constructor received a non-null tag.
        /// </summary>
        protected string f_name = "";

        /// <summary>
        /// Report date returned by get_otch_date when no list entry matches. It is MinValue until
        /// set_doc_otch_date is called.
        /// </summary>
        protected DateTime doc_otch_date = DateTime.MinValue;
        /// <summary>
        /// Kept by set_p5_msg_date_time next to the formatted macros, so callers can read the full
        /// DateTime through get_p5_msg_cr_date.
        /// </summary>
        protected DateTime p5_msg_cr_date = DateTime.MinValue;

        /// <summary>
        /// One-way flag: set_p5_msg_epvv_in_flag turns it on and nothing here turns it off.
        /// </summary>
        protected bool p5_msg_epvv_in_flag = false;
        /// <summary>
        /// Pairs of an integer key and a report date, searched by get_otch_date(int); the list
        /// starts empty.
        /// </summary>
        protected List<KeyValuePair<int, DateTime>> doc_otch_date_list = new List<KeyValuePair<int, DateTime>>();
        public RCRuntimeStore()
        {
            base_init();
        }

        /// <summary>
        /// Fills the form macros from a tag; a null tag leaves every base_init default in place.
        /// Only the id and alias go through base_utils.str_to_fname; the destination folder is
        /// stored as returned. The numbered form constants keep their defaults.
        /// </summary>
        public RCRuntimeStore(RCPifTag f_tag)
        {
            base_init();

            if (f_tag != null)
            {
                f_name = f_tag.get_alias();
                set_val("<FORM_VAL>", base_utils.str_to_fname(f_tag.get_str_id()));
                set_val("<FORM_ALIAS>", base_utils.str_to_fname(f_tag.get_alias()));
                set_val("<FORM_DIR>", f_tag.get_dest_folder());
            }
        }

        /// <summary>
        /// Works like the constructor above, but takes the identifier from get_okud and the alias
        /// from get_name, and leaves &lt;FORM_DIR&gt; at its default. It can also override the
        /// numbered form constants from the tag's additional info.
        /// </summary>
        public RCRuntimeStore(RCFormTag f_tag)
        {
            base_init();

            if (f_tag != null)
            {
                f_name = f_tag.get_name();

                set_val("<FORM_VAL>", base_utils.str_to_fname(f_tag.get_okud()));
                set_val("<FORM_ALIAS>", base_utils.str_to_fname(f_tag.get_name()));

                // An empty additional-info string skips parsing, so all nine form constants keep
                // their "FormCn_Unknown" defaults.
                string _fdes = f_tag.get_add_info();

                if (_fdes != "")
                {
                    RCConstContainer _cont = new RCConstContainer(_fdes);

                    // Only indices 1 to 9 are read, and an index the container reports as absent
                    // keeps its default. For example, a description defining only 2 and 5 changes
                    // just <FORM_C2> and <FORM_C5>.
                    for (int i = 1; i <= 9; ++i)
                    {
                        if (_cont.is_exist_ind(i))
                        {
                            string _act_macr_name = "<FORM_C" + i.ToString() + ">";

                            set_val(_act_macr_name, _cont.get_val(i));
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Builds the store for one input file. It splits the short name into &lt;RES_NAME&gt; and
        /// &lt;RES_EXT&gt; and copies each non-empty argument into every macro family that uses it.
        /// An empty string or DateTime.MinValue means "not given" and leaves the matching defaults,
        /// so callers holding only part of the data can use it.
        /// </summary>
        public RCRuntimeStore(string short_file_name, string fns_root_doc, string fns_nalog_number, DateTime fns_root_date, string arch_f_name = "")
        {
            base_init();

            int n_ext_pos = -1;

            // One pass both rejects any backslash with a SystemException and records the position
            // of the last dot, since each later dot overwrites n_ext_pos. A null short_file_name
            // fails at Length.
            for (int i = 0; i < short_file_name.Length; ++i)
            {
                if (short_file_name[i] == '\\')
                    throw new System.SystemException("Ошибка: имя содержит недопустимые символы - " + short_file_name);

                if (short_file_name[i] == '.')
                    n_ext_pos = i;
            }

            // The name is split at the last dot. "report.v2.xml" gives name "report.v2" and
            // extension "xml"; "README" gives "README" and ""; ".cfg" gives "" and "cfg"; "a."
            // gives "a" and "".
            if (n_ext_pos < 0)
            {
                set_val("<RES_NAME>", short_file_name);
                set_val("<RES_EXT>", "");
            }
            else
            {
                set_val("<RES_NAME>", short_file_name.Substring(0, n_ext_pos));
                set_val("<RES_EXT>", short_file_name.Substring(n_ext_pos + 1));
            }

            if (fns_root_doc != "")
                set_val(RT_MACR_FNS_ROOT_DOC, fns_root_doc);

            // The same number feeds both the FNS number and the FSFM request macros. "C000" is
            // stored here as usual and is excluded only for the 5930 root CF below.
            if (fns_nalog_number != "")
            {
                set_val(RT_MACR_FNS_NALOG_NUMBER, fns_nalog_number);
                set_val(RT_MACR_FSFM_ZAPR, fns_nalog_number);
            }

            // Dates are written as yyyy-MM-dd, with month and year also stored separately. The AZV
            // root message time uses dots, so 14:05:09 becomes "14.05.09" and the text holds no
            // colons.
            if (fns_root_date != DateTime.MinValue)
            {
                set_val(RT_MACR_FNS_ROOT_DATE, fns_root_date.ToString("yyyy-MM-dd"));
                set_val(RT_MACR_FNS_ROOT_DATE_MM, fns_root_date.ToString("MM"));
                set_val(RT_MACR_FNS_ROOT_DATE_yyyy, fns_root_date.ToString("yyyy"));

                set_val(RT_MACR_FTS_ROOT_DATE, fns_root_date.ToString("yyyy-MM-dd"));
                set_val(RT_MACR_FTS_ROOT_DATE_MM, fns_root_date.ToString("MM"));
                set_val(RT_MACR_FTS_ROOT_DATE_yyyy, fns_root_date.ToString("yyyy"));

                set_val(RT_MACR_KYC_ROOT_DATE, fns_root_date.ToString("yyyy-MM-dd"));
                set_val(RT_MACR_AZV_ROOT_MSG_DATE, fns_root_date.ToString("yyyy-MM-dd"));
                set_val(RT_MACR_AZV_ROOT_MSG_TIME, fns_root_date.ToString("HH.mm.ss"));
            }

            // The archive name goes to six macros, including the NBKI output file name.
            if (arch_f_name != "")
            {
                set_val(RT_MACR_FNS_TRANSP_DOC, arch_f_name);
                set_val(RT_MACR_FTS_ROOT_ARCH, arch_f_name);
                set_val(RT_MACR_KYC_ARCH_FNAME, arch_f_name);
                set_val(RT_MACR_AZV_ARCH_NAME, arch_f_name);
                set_val(RT_MACR_FSFM_ARCH, arch_f_name);
                set_val(RT_MACT_NBKI_OUT_FNAME, arch_f_name);
            }

            // The root document feeds three macros in all: the FNS root name above, the 5930 root
            // ES here and the AZV root document below.
            if (fns_root_doc != "")
                set_val(RT_MACR_5930_ROOT_ES, fns_root_doc);

            // "C000" counts as no CF for the 5930 root, which leaves "ROOT_CF_UNKN". This matches
            // the rule in set_5930_cf_doc_date.
            if (fns_nalog_number != "" && fns_nalog_number != "C000")
                set_val(RT_MACR_5930_ROOT_CF, fns_nalog_number);

            if (fns_root_date != DateTime.MinValue)
                set_val(RT_MACR_5930_ROOT_DATE, fns_root_date.ToString("yyyy-MM-dd"));

            if (fns_root_doc != "")
                set_val(RT_MACR_AZV_ROOT_DOC, fns_root_doc);
        }

        /// <summary>
        /// Combines the file-name split of the constructor above with the RCFormTag handling. The
        /// null check covers only f_tag, so short_file_name must not be null.
        /// </summary>
        public RCRuntimeStore(string short_file_name, RCFormTag f_tag)
        {
            base_init();

            int n_ext_pos = -1;

            for (int i = 0; i < short_file_name.Length; ++i)
            {
                if (short_file_name[i] == '\\')
                    throw new System.SystemException("Ошибка: имя содержит недопустимые символы - " + short_file_name);

                if (short_file_name[i] == '.')
                    n_ext_pos = i;
            }


            if (n_ext_pos < 0)
            {
                set_val("<RES_NAME>", short_file_name);
                set_val("<RES_EXT>", "");
            }
            else
            {
                set_val("<RES_NAME>", short_file_name.Substring(0, n_ext_pos));
                set_val("<RES_EXT>", short_file_name.Substring(n_ext_pos + 1));
            }

            if (f_tag != null)
            {
                f_name = f_tag.get_name();

                set_val("<FORM_VAL>", base_utils.str_to_fname(f_tag.get_okud()));
                set_val("<FORM_ALIAS>", base_utils.str_to_fname(f_tag.get_name()));

                string _fadd = f_tag.get_add_info();

                if (_fadd != "")
                {
                    RCConstContainer _cont = new RCConstContainer(_fadd);

                    for (int i = 1; i <= 9; ++i)
                    {
                        if (_cont.is_exist_ind(i))
                        {
                            string _act_macr_name = "<FORM_C" + i.ToString() + ">";
                            set_val(_act_macr_name, _cont.get_val(i));
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Each argument is applied on its own. MinValue leaves the document date default, and an
        /// empty or "C000" CF leaves the CF default.
        /// </summary>
        public void set_5930_cf_doc_date(string _cf, DateTime _doc_dt)
        {
            if (_doc_dt != DateTime.MinValue)
                set_val(RT_MACR_5930_DOC_DATE, _doc_dt.ToString("yyyy-MM-dd"));

            if (_cf != "" && _cf != "C000")
                set_val(RT_MACR_5930_CF, _cf);
        }

        /// <summary>
        /// MinValue is ignored entirely, so neither the macros nor p5_msg_cr_date change. Otherwise
        /// the date uses dashes and the time dots, so 09:30:00 gives "09.30.00".
        /// </summary>
        public void set_p5_msg_date_time(DateTime cr_date_time)
        {
            if (cr_date_time != DateTime.MinValue)
            {
                set_val(RT_MACR_P5_MSG_DATE, cr_date_time.ToString("yyyy-MM-dd"));
                set_val(RT_MACR_P5_MSG_TIME, cr_date_time.ToString("HH.mm.ss"));
                p5_msg_cr_date = cr_date_time;
            }
        }

        /// <summary>
        /// Stored without checks, so an empty string replaces "TICKET_UNKN" and expands to nothing.
        /// </summary>
        public void set_nbki_ticket_fname(string tfn)
        {
            set_val(RT_MACT_NBKI_TICKET_FNAME, tfn);
        }

        /// <summary>
        /// The date is skipped on MinValue, but the GUID is stored every time, even when empty.
        /// </summary>
        public void set_notar234_params(DateTime req_dt, string req_guid)
        {
            if (req_dt != DateTime.MinValue)
                set_val(RT_MACR_NOTAR_REQ_DATE, req_dt.ToString("yyyy-MM-dd"));

            set_val(RT_MACR_NOTAR_REQ_GUID, req_guid);
        }

        /// <summary>
        /// Here the date and time are compact, with no separators, and the date is not checked for
        /// MinValue. The order number is padded to two digits, so 3 becomes "03". The message GUID
        /// is replaced only when non-empty.
        /// </summary>
        public void set_p5_kvit_params(DateTime p5_kvit_dt, string p5_kvit_name, int p5_kvit_ord, string msg_guid)
        {
            set_val(RT_MACR_P5_KVIT_NAME, p5_kvit_name);
            set_val(RT_MACR_P5_KVIT_ORD, p5_kvit_ord.ToString("D2"));
            set_val(RT_MACR_P5_KVIT_DATE, p5_kvit_dt.ToString("yyyyMMdd"));
            set_val(RT_MACR_P5_KVIT_TIME, p5_kvit_dt.ToString("HHmmss"));
            if (msg_guid != "")
                set_val(RT_MACR_P5_MSG_GUID, msg_guid);
        }

        /// <summary>
        /// Stored as given, with no padding or checks.
        /// </summary>
        public void set_azv_req_id(string req_id)
        {
            set_val(RT_MACR_AZV_REQ_ID, req_id);
        }

        public void set_p5_msg_guid(string _msg_guid_val)
        {
            if (_msg_guid_val != "")
                set_val(RT_MACR_P5_MSG_GUID, _msg_guid_val);
        }

        /// <summary>
        /// Padded to seven digits, so 4521 becomes "0004521"; longer numbers keep all their digits.
        /// </summary>
        public void set_p5_ipk(long ipk)
        {
            set_val(RT_MACR_P5_MSG_IPK, ipk.ToString("D7"));
        }

        /// <summary>
        /// The value is trimmed and passed through base_utils.process_str_for_io. If the result is
        /// empty, the previous value stays, "REGN_NULL" by default.
        /// </summary>
        public void set_p5_regn(string _regn)
        {
            _regn = _regn.Trim();
            _regn = base_utils.process_str_for_io(_regn, false);

            if (_regn != "")
                set_val(RT_MACR_P5_MSG_REGN, _regn);
        }

        /// <summary>
        /// Same rule as set_p5_regn without the trim: an empty processed subject leaves the stored
        /// one unchanged.
        /// </summary>
        public void set_p5_msg_subj(string _msg_subj_val)
        {
            _msg_subj_val = base_utils.process_str_for_io(_msg_subj_val, false);

            if (_msg_subj_val != "")
                set_val(RT_MACR_P5_MSG_SUBJ, _msg_subj_val);
        }

        /// <summary>
        /// Switches the test-flow macro between a fixed folder name and empty. When empty,
        /// replace_form_macroses drops the whole "\&lt;TEST_NODE&gt;\" segment.
        /// </summary>
        public void set_azv_test_flow_status(bool is_test_flow)
        {
            if (is_test_flow)
            {
                set_val(RT_MACR_AZV_TEST_FLOW, "TEST_EPVV_CB");
            }
            else
            {
                set_val(RT_MACR_AZV_TEST_FLOW, "");
            }
        }

        /// <summary>
        /// MinValue leaves both defaults; otherwise the date uses dashes and the time dots.
        /// </summary>
        public void set_azv_in_kvit_date_time(DateTime kvit_date_time)
        {
            if (kvit_date_time != DateTime.MinValue)
            {
                set_val(RT_MACR_AZV_KVIT_DATE, kvit_date_time.ToString("yyyy-MM-dd"));
                set_val(RT_MACR_AZV_KVIT_TIME, kvit_date_time.ToString("HH.mm.ss"));
            }
        }

        /// <summary>
        /// &lt;CRT_NUM&gt; is blanked only in the one-of-one case, so names carry no number, while
        /// &lt;CRT_NUM_ALW&gt; always gets the number. For example, 1 of 1 gives "" and "1", 1 of 3
        /// gives "1" and "1", and 2 of 3 gives "2" and "2". Both values are checked, so crt_num 1
        /// with a count of 0 still gives "1".
        /// </summary>
        public void set_crt_num(int crt_num, int all_crt_count)
        {
            if (crt_num == 1 && all_crt_count == 1)
                set_val(RT_MACR_CRT_NUM, "");
            else
                set_val(RT_MACR_CRT_NUM, crt_num.ToString());

            set_val(RT_MACR_CRT_NUM_ALW, crt_num.ToString());
        }

        /// <summary>
        /// Reports whether a template uses any of the twelve form tokens: &lt;FORM_VAL&gt;,
        /// &lt;FORM_ALIAS&gt;, &lt;FORM_DIR&gt; or &lt;FORM_C1&gt; to &lt;FORM_C9&gt;. Other macros
        /// are not checked, so a template holding only date or file-name tokens returns false.
        /// </summary>
        public static bool check_form_macroses(string st)
        {
            if (st.IndexOf("<FORM_VAL>") > -1)
                return true;

            if (st.IndexOf("<FORM_ALIAS>") > -1)
                return true;

            if (st.IndexOf("<FORM_DIR>") > -1)
                return true;

            for (int i = 1; i <= 9; ++i)
            {
                string _act_macr_name = "<FORM_C" + i.ToString() + ">";

                if (st.IndexOf(_act_macr_name, 0) != -1)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Expands the template through a fixed sequence of Replace calls on the running result, so
        /// text inserted by an earlier step is scanned by later steps. Tokens with no step here
        /// stay in the result as written. The special cases for the test-flow folder and the
        /// certificate number must run before the general replacement of their tokens, because
        /// after that the tokens are gone.
        /// </summary>
        public string replace_form_macroses(string st)
        {
            string res = st;

            res = res.Replace("<FORM_VAL>", get_val("<FORM_VAL>"));
            res = res.Replace("<FORM_ALIAS>", get_val("<FORM_ALIAS>"));
            res = res.Replace("<FORM_DIR>", get_val("<FORM_DIR>"));
            res = res.Replace(RT_MACR_FNS_ROOT_DOC, get_val(RT_MACR_FNS_ROOT_DOC));
            res = res.Replace(RT_MACR_FSFM_ARCH, get_val(RT_MACR_FSFM_ARCH));
            res = res.Replace(RT_MACT_NBKI_OUT_FNAME, get_val(RT_MACT_NBKI_OUT_FNAME));
            res = res.Replace(RT_MACT_NBKI_TICKET_FNAME, get_val(RT_MACT_NBKI_TICKET_FNAME));
            res = res.Replace(RT_MACR_NOTAR_REQ_DATE, get_val(RT_MACR_NOTAR_REQ_DATE));
            res = res.Replace(RT_MACR_NOTAR_REQ_GUID, get_val(RT_MACR_NOTAR_REQ_GUID));

            // Only one of the two tokens is expanded per call. When <FNS_CNUM> is present it takes
            // the FNS number and <FNS_NALOG_NUMBER> is left as written; otherwise
            // <FNS_NALOG_NUMBER> is replaced.
            if (res.IndexOf(RT_MACR_FNS_4512_UNC) >= 0)
                res = res.Replace(RT_MACR_FNS_4512_UNC, get_val(RT_MACR_FNS_NALOG_NUMBER));
            else
                res = res.Replace(RT_MACR_FNS_NALOG_NUMBER, get_val(RT_MACR_FNS_NALOG_NUMBER));

            res = res.Replace(RT_MACR_FNS_TRANSP_DOC, get_val(RT_MACR_FNS_TRANSP_DOC));
            res = res.Replace(RT_MACR_FSFM_ZAPR, get_val(RT_MACR_FSFM_ZAPR));
            res = res.Replace(RT_MACR_FNS_ROOT_DATE, get_val(RT_MACR_FNS_ROOT_DATE));
            res = res.Replace(RT_MACR_FNS_ROOT_DATE_MM, get_val(RT_MACR_FNS_ROOT_DATE_MM));
            res = res.Replace(RT_MACR_FNS_ROOT_DATE_yyyy, get_val(RT_MACR_FNS_ROOT_DATE_yyyy));

            res = res.Replace(RT_MACR_FTS_ROOT_ARCH, get_val(RT_MACR_FTS_ROOT_ARCH));
            res = res.Replace(RT_MACR_FTS_ROOT_DATE, get_val(RT_MACR_FTS_ROOT_DATE));
            res = res.Replace(RT_MACR_FTS_ROOT_DATE_MM, get_val(RT_MACR_FTS_ROOT_DATE_MM));
            res = res.Replace(RT_MACR_FTS_ROOT_DATE_yyyy, get_val(RT_MACR_FTS_ROOT_DATE_yyyy));

            res = res.Replace(RT_MACR_KYC_ARCH_FNAME, get_val(RT_MACR_KYC_ARCH_FNAME));
            res = res.Replace(RT_MACR_KYC_ROOT_DATE, get_val(RT_MACR_KYC_ROOT_DATE));

            res = res.Replace(RT_MACR_5930_ROOT_ES, get_val(RT_MACR_5930_ROOT_ES));
            res = res.Replace(RT_MACR_5930_ROOT_DATE, get_val(RT_MACR_5930_ROOT_DATE));
            res = res.Replace(RT_MACR_5930_ROOT_CF, get_val(RT_MACR_5930_ROOT_CF));
            res = res.Replace(RT_MACR_5930_DOC_DATE, get_val(RT_MACR_5930_DOC_DATE));
            res = res.Replace(RT_MACR_5930_CF, get_val(RT_MACR_5930_CF));

            res = res.Replace(RT_MACR_AZV_REQ_ID, get_val(RT_MACR_AZV_REQ_ID));
            res = res.Replace(RT_MACR_AZV_ROOT_DOC, get_val(RT_MACR_AZV_ROOT_DOC));
            res = res.Replace(RT_MACR_AZV_KVIT_DATE, get_val(RT_MACR_AZV_KVIT_DATE));
            res = res.Replace(RT_MACR_AZV_KVIT_TIME, get_val(RT_MACR_AZV_KVIT_TIME));
            res = res.Replace(RT_MACR_AZV_ROOT_MSG_DATE, get_val(RT_MACR_AZV_ROOT_MSG_DATE));
            res = res.Replace(RT_MACR_AZV_ROOT_MSG_TIME, get_val(RT_MACR_AZV_ROOT_MSG_TIME));
            res = res.Replace(RT_MACR_AZV_ARCH_NAME, get_val(RT_MACR_AZV_ARCH_NAME));
            // With no test flow, "out\<TEST_NODE>\in" becomes "out\in". With a test flow, the
            // general Replace below gives "out\TEST_EPVV_CB\in". A token not enclosed in
            // backslashes is still replaced, by the empty value.
            if (get_val(RT_MACR_AZV_TEST_FLOW) == "")
                res = res.Replace(@"\<TEST_NODE>\", @"\");
            res = res.Replace(RT_MACR_AZV_TEST_FLOW, get_val(RT_MACR_AZV_TEST_FLOW));

            res = res.Replace(RT_MACR_P5_MSG_DATE, get_val(RT_MACR_P5_MSG_DATE));
            res = res.Replace(RT_MACR_P5_MSG_TIME, get_val(RT_MACR_P5_MSG_TIME));
            res = res.Replace(RT_MACR_P5_KVIT_NAME, get_val(RT_MACR_P5_KVIT_NAME));
            res = res.Replace(RT_MACR_P5_KVIT_ORD, get_val(RT_MACR_P5_KVIT_ORD));
            res = res.Replace(RT_MACR_P5_KVIT_DATE, get_val(RT_MACR_P5_KVIT_DATE));
            res = res.Replace(RT_MACR_P5_KVIT_TIME, get_val(RT_MACR_P5_KVIT_TIME));
            res = res.Replace(RT_MACR_P5_MSG_GUID, get_val(RT_MACR_P5_MSG_GUID));

            res = res.Replace(RT_MACR_P5_MSG_SUBJ, get_val(RT_MACR_P5_MSG_SUBJ));
            // <SUBJ> and <IPK> take the same stored values as their longer spellings.
            res = res.Replace(RT_MACR_P5_MSG_SUBJ2, get_val(RT_MACR_P5_MSG_SUBJ));
            res = res.Replace(RT_MACR_P5_MSG_REGN, get_val(RT_MACR_P5_MSG_REGN));
            res = res.Replace(RT_MACR_P5_MSG_IPK, get_val(RT_MACR_P5_MSG_IPK));
            res = res.Replace(RT_MACR_P5_MSG_IPK2, get_val(RT_MACR_P5_MSG_IPK));

            // For a single certificate, "name.<CRT_NUM>.cer" collapses to "name.cer" rather than
            // "name..cer". For several certificates, the line below turns it into "name.2.cer" and
            // so on.
            if (get_val(RT_MACR_CRT_NUM) == "")
                res = res.Replace(".<CRT_NUM>.", ".");

            res = res.Replace(RT_MACR_CRT_NUM, get_val(RT_MACR_CRT_NUM));
            res = res.Replace(RT_MACR_CRT_NUM_ALW, get_val(RT_MACR_CRT_NUM_ALW));

            res = res.Replace(RT_MACR_VPBR_GUID, get_val(RT_MACR_VPBR_GUID));
            res = res.Replace(RT_MACR_VPBR_GUID_ST, get_val(RT_MACR_VPBR_GUID_ST));

            if (res.Contains(RT_MACR_4512_ES_CAT))
                res = res.Replace(RT_MACR_4512_ES_CAT, get_val(RT_MACR_4512_ES_CAT));

            // The numbered form constants are read with gen_exc set, so a missing one throws with
            // the form name. The IndexOf guard limits this to tokens actually present, and
            // base_init seeds all nine for instances built by these constructors.
            for (int i = 1; i <= 9; ++i)
            {
                string _act_macr_name = "<FORM_C" + i.ToString() + ">";

                if (res.IndexOf(_act_macr_name, 0) != -1)
                    res = res.Replace(_act_macr_name, get_val(_act_macr_name, true));
            }

            return res;
        }

        /// <summary>
        /// Overwrites the value of an existing key in place, keeping its position, or else appends
        /// a new pair. The search is linear over all keys.
        /// </summary>
        public void set_val(string key_n, string key_v)
        {
            for (int i = 0; i < key_names.Count; ++i)
            {
                if (key_names[i] == key_n)
                {
                    key_values[i] = key_v;
                    return;
                }
            }

            key_names.Add(key_n);
            key_values.Add(key_v);
        }

        /// <summary>
        /// Linear exact-match search; it returns true even when the stored value is empty.
        /// </summary>
        public bool key_exist(string key_n)
        {
            for (int i = 0; i < key_names.Count; ++i)
            {
                if (key_names[i] == key_n)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Returns the value for an exact key match. When the key is absent it returns "", unless
        /// gen_exc is true, in which case it throws SystemException naming the form and the key. ""
        /// can therefore mean either a missing key or a key stored as empty; key_exist tells them
        /// apart.
        /// </summary>
        public string get_val(string key_n, bool gen_exc = false)
        {
            for (int i = 0; i < key_names.Count; ++i)
            {
                if (key_names[i] == key_n)
                {
                    return key_values[i];
                }
            }

            if (gen_exc)
                throw new System.SystemException("Для обрабатываемой формы '" + f_name + "' не задана константа " + key_n);

            return "";
        }

        public void set_p5_msg_epvv_in_flag()
        {
            p5_msg_epvv_in_flag = true;
        }

        public bool get_p5_msg_epvv_in_flag
        {
            get
            {
                return p5_msg_epvv_in_flag;
            }
        }

        /// <summary>
        /// Stored as given, MinValue included.
        /// </summary>
        public void set_doc_otch_date(DateTime _dt_0)
        {
            doc_otch_date = _dt_0;
        }

        /// <summary>
        /// Keeps the caller's list object itself, so later changes the caller makes to that list
        /// are seen by get_otch_date(int).
        /// </summary>
        public void set_doc_otch_date_list(List<KeyValuePair<int, DateTime>> dt_list)
        {
            doc_otch_date_list = dt_list;
        }

        public DateTime get_otch_date()
        {
            return doc_otch_date;
        }

        /// <summary>
        /// Returns the value of the first entry whose key equals n. A negative n, an empty list or
        /// no match falls back to the single report date. With entries (1, A) and (2, B), n = 2
        /// gives B, while n = 5 or n = -1 gives the date from set_doc_otch_date.
        /// </summary>
        public DateTime get_otch_date(int n)
        {
            if (n > -1)
            {
                for (int j = 0; j < doc_otch_date_list.Count; j++)
                {
                    if (doc_otch_date_list[j].Key == n)
                        return doc_otch_date_list[j].Value;
                }
            }
            return doc_otch_date;
        }

        /// <summary>
        /// MinValue until set_p5_msg_date_time receives a date other than MinValue.
        /// </summary>
        public DateTime get_p5_msg_cr_date
        {
            get
            {
                return p5_msg_cr_date;
            }
        }
    }
}
