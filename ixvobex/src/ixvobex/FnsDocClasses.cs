/*
 * Holds the plain data carriers and the file-name helpers used when documents and transport
 * archives are registered. CEFnsDocProcStatus supplies bit flags for a document's status word.
 * FnsTranRequisites describes one transport archive and FnsDocRequistes one document file inside
 * it, linked through its tran_file_data field. FnsDbFactoryBase remembers the volume and I/O
 * direction given to its constructor and uses the volume to decide where a date or XSD prefix sits
 * in a file name. Every date helper ends in get_date_from_yyyymmdd and returns DateTime.MinValue
 * instead of throwing when a name does not fit.
 */
using System;
using System.IO;
using System.Text;

namespace ixvobex
{
    /// <summary>
    /// Each constant is a single power of two between 128 and 2097152, so statuses are combined
    /// with | and tested with &amp; on one uint status word.
    /// </summary>
    public class CEFnsDocProcStatus
    {

        public const uint TK_PROC_STATUS_SET_BY_FNS = 128;   // бит устанавливается, если 'документ подготовлен' записан программно службой FNS_TK          
        // статусы документов tk        
        public const uint TK_PROC_STATUS_OK = 256;
        public const uint TK_PROC_STATUS_BAD = 512;

        public const uint FNS_PROC_STATUS_OK = (1024);
        public const uint FNS_PROC_STATUS_ERROR = (2048);
        public const uint FNS_PROC_STATUS_WARN = (4096);

        public const uint PB1_PROC_STATUS_OK = (8192);
        public const uint PB1_PROC_STATUS_ERROR = (16384);

        public const uint PB2_PROC_STATUS_WARN = 65536;

        public const uint PFR_PROC_STATUS_OK = (8192);
        public const uint PFR_PROC_STATUS_CORR = (16384);

        public const uint FSS_PROC_STATUS_OK = (32768);
        public const uint FSS_PROC_STATUS_CORR = (65536);

        // 440 Фнс - состояние документа о запросе/ответе документов
        public const uint KO_PROC_STATUS_ANSWERED = 131072;          //0x00020000
        public const uint KO_PROC_STATUS_PB_OK = 262144;          //0x00040000
        public const uint KO_PROC_STATUS_PB_ERROR = 524288;          //0x00080000
        public const uint KO_PROC_STATUS_ANSW_OK = 1048576;         //0x00100000
        public const uint KO_PROC_STATUS_ANSW_ERR = 2097152;         //0x00200000

        /// <summary>
        /// 0x380 is 128 + 256 + 512, exactly TK_PROC_STATUS_SET_BY_FNS, TK_PROC_STATUS_OK and
        /// TK_PROC_STATUS_BAD, so status &amp; TK_PROC_STATUS_MASK keeps only those three bits.
        /// </summary>
        public const uint TK_PROC_STATUS_MASK = 0x380; // this statuses have values in doc_proc_status as mask (high 25Byte - mask(32 bit))
    }


    /// <summary>
    /// Describes one transport archive: its names, reserve path, file count and the SMEV request
    /// data tied to it.
    /// </summary>
    public class FnsTranRequisites
    {
        /// <summary>
        /// The upper-case base name is derived once here and never refreshed, so changing
        /// short_f_name later leaves short_f_name_woe stale.
        /// </summary>
        public FnsTranRequisites(string _s_fname)
        {
            this.short_f_name = _s_fname;
            // For a null or empty name short_f_name_woe keeps its "" default; short_f_name itself
            // still takes the passed value, null included.
            if (!string.IsNullOrEmpty(this.short_f_name))
            {
                // GetFileNameWithoutExtension drops any directory part and the last extension, so
                // "dir/abc.zip" becomes "ABC".
                this.short_f_name_woe = Path.GetFileNameWithoutExtension(this.short_f_name).ToUpper();
            }
        }

        /// <summary>
        /// Copies all eleven fields one by one; they are strings, numbers and a DateTime, so the
        /// copy shares no mutable state with other. A null other throws NullReferenceException.
        /// </summary>
        public FnsTranRequisites(FnsTranRequisites other)
        {
            tr_id = other.tr_id;
            short_f_name = other.short_f_name;
            svk_att_f_name = other.svk_att_f_name;
            full_reserv_path = other.full_reserv_path;
            file_count = other.file_count;
            short_f_name_woe = other.short_f_name_woe;

            smev_client_id = other.smev_client_id;
            smev_zapros_id = other.smev_zapros_id;
            smev_cba_zip_cache_path = other.smev_cba_zip_cache_path;
            smev_query_time = other.smev_query_time;
            smev_message_id = other.smev_message_id;
        }
        public string short_f_name = "";
        public string short_f_name_woe = "";
        public string svk_att_f_name = "";
        public string full_reserv_path = "";
        public long tr_id = 0;
        public int file_count = 0;
        public string smev_zapros_id = "";
        public string smev_client_id = "";
        public string smev_cba_zip_cache_path = "";
        public DateTime smev_query_time = DateTime.MinValue;
        public string smev_message_id = "";
    }


    /// <summary>
    /// Describes one document file: its links to parent and root documents, tag, status, dates,
    /// SMEV identifiers and the archive it came from.
    /// </summary>
    public class FnsDocRequistes
    {
        /// <summary>
        /// Only full_file_name and the two SMEV flags are set here; short_file_name and every other
        /// field keep their defaults until the caller fills them.
        /// </summary>
        public FnsDocRequistes(string _full_fname, EFns440OptInArchSorting? in_arch_mode = null)
        {
            if (in_arch_mode != null)
            {
                // FNS_IN_SORT_SMEV and FNS_IN_SORT_SMEV_403 turn on both flags and
                // FNS_IN_SORT_SMEV_6952 only is_smev. A null mode or any other mode leaves both
                // false.
                if (in_arch_mode == EFns440OptInArchSorting.FNS_IN_SORT_SMEV
                    || in_arch_mode == EFns440OptInArchSorting.FNS_IN_SORT_SMEV_403
                    )
                {
                    this.is_ens = true;
                    this.is_smev = true;
                }
                else if (in_arch_mode == EFns440OptInArchSorting.FNS_IN_SORT_SMEV_6952)
                {
                    this.is_smev = true;
                }
            }
            this.full_file_name = _full_fname;
        }

        /// <summary>
        /// is_smev is always set to true. is_ens follows the argument, which defaults to true, so
        /// set_is_smev() matches the SMEV constructor case and set_is_smev(false) matches the 6952
        /// case.
        /// </summary>
        public void set_is_smev(bool _is_ens = true)
        {
            this.is_ens = _is_ens;
            this.is_smev = true;
        }

        /// <summary>
        /// Returns whatever set_db_id last stored, or 0 when it was never called.
        /// </summary>
        public long get_db_id()
        {
            return _db_cache_id;
        }

        public void set_db_id(long _id)
        {
            _db_cache_id = _id;
        }

        public string full_file_name = "";
        public string short_file_name = "";
        public long parent_doc_id = 0;
        public long root_doc_id = 0;
        public string root_doc_name = "";
        public string nalog_number = "";
        public DateTime root_doc_date = DateTime.MinValue;
        /// <summary>
        /// FNS_TAG_NOT_SET and DOC_TYPE_NOT_SET are the defaults until the document is classified.
        /// </summary>
        public EFnsTagDocType doc_tag = EFnsTagDocType.FNS_TAG_NOT_SET;
        public uint doc_status = 0;
        public string str_doc_req = "";
        public string str_proc_res = "";
        public int fname_hash = 0;
        public DateTime doc_date_time = DateTime.MinValue;
        public DateTime smev_q_date = DateTime.MinValue;
        public string es_str_id = "";
        public string es_ref_str_id = "";
        public string input_check_error = "";

        public string _full_reserv_path = "";
        public string file_data = "";     //  data in xml file 
        public EDocFoivType doc_type = EDocFoivType.DOC_TYPE_NOT_SET;
        /// <summary>
        /// Stays null until a caller attaches the archive record; code that reads it must check for
        /// null.
        /// </summary>
        public FnsTranRequisites tran_file_data = null;
        public bool is_smev = false;
        public bool is_ens = false;  // использовать зашифрованный дайджес
        public bool is_paper_type = false;

        public string extra_incoming_params = "";


        /// <summary>
        /// These two flags start false and are only set by code outside this class.
        /// </summary>
        public bool _err_parent_doc_id = false;
        public bool _err_root_doc_id = false;

        /// <summary>
        /// Protected and reached only through get_db_id and set_db_id, which read and write it
        /// without checks.
        /// </summary>
        protected long _db_cache_id = 0;
    }


    /// <summary>
    /// Both protected fields are overwritten by the constructor, so their initial values matter
    /// only to a derived class that bypasses it.
    /// </summary>
    public class FnsDbFactoryBase
    {
        public FnsDbFactoryBase(EFnsVolumeType _vol_type, EDocIOType _io_type)
        {
            this.volume = _vol_type;
            io_type = _io_type;
        }

        /// <summary>
        /// Returns the leading part of an upper-cased file name that selects an XSD. The match is
        /// case-insensitive because the name is upper-cased first, and "" means no prefix applies.
        /// </summary>
        public static string get_prefix_for_xsd_check(string short_file_name, EFnsVolumeType _vol_type)
        {
            // Names under three characters return "" before any Substring call, so the three- and
            // two-character cuts below cannot go out of range.
            if (short_file_name.Length < 3)
            {
                return "";
            }

            short_file_name = short_file_name.ToUpper();
            // For volume 311 a name must be longer than four characters; a name of exactly three
            // or four characters falls through and returns "".
            if ((_vol_type == EFnsVolumeType.FNS_VOLUME_311) && (short_file_name.Length > 4))
            {
                return short_file_name.Substring(0, 4);
            }
            // "ON_UVNPDUS" is tested first, then ten three-letter prefixes, then "BZ" and "PB".
            // For example "BUV_x.xml" gives "BUV" and "PB1_x.xml" gives "PB".
            if (_vol_type == EFnsVolumeType.FNS_VOLUME_440)
            {
                if (short_file_name.StartsWith("ON_UVNPDUS"))
                {
                    return "ON_UVNPDUS";
                }
                else if ((short_file_name.IndexOf("BNP") == 0)
                    || (short_file_name.IndexOf("BNS") == 0)
                    || (short_file_name.IndexOf("BOS") == 0)
                    || (short_file_name.IndexOf("BVS") == 0)
                    || (short_file_name.IndexOf("BVD") == 0)
                    || (short_file_name.IndexOf("BUV") == 0)
                    || (short_file_name.IndexOf("DSB") == 0)
                    || (short_file_name.IndexOf("BDS") == 0)
                    || (short_file_name.IndexOf("UBP") == 0)
                    || (short_file_name.IndexOf("BUB") == 0)
                    )
                {
                    return short_file_name.Substring(0, 3);
                }
                else if ((short_file_name.IndexOf("BZ") == 0)
                    || (short_file_name.IndexOf("PB") == 0)
                    )
                {
                    return short_file_name.Substring(0, 2);
                }
            }
            // Reached for any volume other than 311 and 440 and for names that match no listed
            // prefix.
            return "";
        }

        /// <summary>
        /// Reads the date embedded in a transport archive name; the offset depends on the volume
        /// and the name's prefix. A name that fits no pattern, or any volume but 440 and 311,
        /// yields DateTime.MinValue.
        /// </summary>
        public DateTime get_date_from_tran_arch_fname(string file_name)
        {
            DateTime date_id = DateTime.MinValue;
            if (this.volume == EFnsVolumeType.FNS_VOLUME_440)
            {
                string _pref3 = "";
                string _pref4 = "";
                if (file_name.Length >= 18)
                {
                    _pref3 = file_name.Substring(0, 3).ToUpper();
                    _pref4 = file_name.Substring(0, 4).ToUpper();

                    // UNS20210214165356156466990000000003
                    // FNS120202012301710737338K0000000000
                    if ((_pref3 == "UBS") || (_pref3 == "UNS") || (_pref3 == "BNK"))
                    {
                        // UBS, UNS and BNK archives are read from offset 3; shorter names than 18
                        // skip these prefix checks entirely and fall through to offset 20.
                        return get_date_from_yyyymmdd(file_name, 3);
                    }
                    else if ((_pref4 == "FNS1") || (_pref4 == "FNS2"))
                    {
                        //FNS120202012301710737338K0000000000
                        return get_date_from_yyyymmdd(file_name, 10);
                    }
                }

                //1040___GNIVC_20210131_37218151_0f6c8000-cf8c-11e6-2941-018268d6bc01.ZIP
                return get_date_from_yyyymmdd(file_name, 20);
            }
            else if (this.volume == EFnsVolumeType.FNS_VOLUME_311)
            {
                // Upper-casing makes these four prefix tests case-insensitive. For longer names
                // the eight characters from index 8 go to xml_utils.read_date_time_type4.
                if (file_name.ToUpper().StartsWith("NARS") || file_name.ToUpper().StartsWith("SFRS")
                    || file_name.ToUpper().StartsWith("NARW") || file_name.ToUpper().StartsWith("SFRW"))
                {
                    if (file_name.Length > 16)
                    {
                        //NARS0310111301012008140001C6E687E1C3251CD013E7467CFADB69EB010A1650.zip
                        //извнешняя дата в цифорвом формате на 4 3 8 14
                        return xml_utils.read_date_time_type4(file_name.Substring(8, 8));
                    }

                }

                // Names with one of those prefixes that are 16 characters or shorter still reach
                // these length checks. Lengths are of the string exactly as passed, so an
                // extension counts toward 17 or 14.
                if (file_name.Length == 17)
                {
                    //ФНС1FS312010212063T1382.zip
                    return xml_utils.read_date_time_type5(file_name.Substring(7, 6));
                }
                else if (file_name.Length == 14)
                {
                    //NARS311730724ZA4E6.zip
                    return xml_utils.read_date_time_type5(file_name.Substring(6, 6));
                }
            }

            // date_id is never reassigned, so this always returns DateTime.MinValue.
            return date_id;
        }


        /// <summary>
        /// Reads the date from a root document's file name. The prefix pref is compared
        /// case-sensitively, unlike the UVNPDUS test, which upper-cases the name.
        /// </summary>
        protected DateTime get_date_from_root_fname(string file_name)
        {
            if (file_name.Length < 3)
            {
                return DateTime.MinValue;
            }

            // pref holds exactly three characters, so each comparison below can only match a
            // three-character string from Fns440TagTypeToPrefixStr.
            string pref = file_name.Substring(0, 3);
            if (this.volume == EFnsVolumeType.FNS_VOLUME_311)
            {
                // Only SBC, SFC, SED and SKD names carry a date for volume 311, read from index
                // 17; other 311 names return MinValue.
                if ((pref == "SBC") || (pref == "SFC") || (pref == "SED") || (pref == "SKD"))
                {
                    return get_date_from_yyyymmdd(file_name, 17);
                }
            }
            else
            {
                // The else branch runs for every volume except 311, not only for 440. UVNPDUS
                // names are handed to FnsDbFactory.read_doc_date_uvnpdus instead of a fixed
                // offset.
                if (file_name.ToUpper().StartsWith(FnsWorkFlow.Fns440TagTypeToPrefixStr(EFnsTagDocType.FNS_TAG_440_DOC__UVNPDUS)))
                {
                    return FnsDbFactory.read_doc_date_uvnpdus(file_name);
                }
                else if ((pref == FnsWorkFlow.Fns440TagTypeToPrefixStr(EFnsTagDocType.FNS_TAG_440_DOC__UKO))
                    || (pref == FnsWorkFlow.Fns440TagTypeToPrefixStr(EFnsTagDocType.FNS_TAG_440_DOC__UNO))
                    || (pref == FnsWorkFlow.Fns440TagTypeToPrefixStr(EFnsTagDocType.FNS_TAG_440_DOC__UPO))
                    || (pref == FnsWorkFlow.Fns440TagTypeToPrefixStr(EFnsTagDocType.FNS_TAG_440_DOC__UPM))
                    || (pref == FnsWorkFlow.Fns440TagTypeToPrefixStr(EFnsTagDocType.FNS_TAG_440_DOC__UPV))
                    || (pref == FnsWorkFlow.Fns440TagTypeToPrefixStr(EFnsTagDocType.FNS_TAG_440_DOC__UPD))
                    || (pref == FnsWorkFlow.Fns440TagTypeToPrefixStr(EFnsTagDocType.FNS_TAG_440_DOC__UPN))
                    || (pref == FnsWorkFlow.Fns440TagTypeToPrefixStr(EFnsTagDocType.FNS_TAG_440_DOC__UDO))
                    )
                {
                    return get_date_from_yyyymmdd(file_name, 16);
                }
                else if ((pref == FnsWorkFlow.Fns440TagTypeToPrefixStr(EFnsTagDocType.FNS_TAG_440_NOT__BUB))
                    || (pref == FnsWorkFlow.Fns440TagTypeToPrefixStr(EFnsTagDocType.FNS_TAG_440_NOT__UBP))
                    )
                {
                    // The two notification prefixes tested here keep their date at index 9,
                    // earlier than the index 16 used by most document prefixes.
                    return get_date_from_yyyymmdd(file_name, 9);
                }
                else if (pref == FnsWorkFlow.Fns440TagTypeToPrefixStr(EFnsTagDocType.FNS_TAG_440_NOT__DSB))
                {
                    // Counted from the end: in a 40-character name the eight date digits are read
                    // from index 25, which leaves seven characters after them.
                    return get_date_from_yyyymmdd_right(file_name, 15);
                }
                else if (pref == FnsWorkFlow.Fns440TagTypeToPrefixStr(EFnsTagDocType.FNS_TAG_440_NOT__BUV))
                {
                    return get_date_from_yyyymmdd_right(file_name, 15);
                }
                else if (pref == FnsWorkFlow.Fns440TagTypeToPrefixStr(EFnsTagDocType.FNS_TAG_440_DOC__RPO))
                {
                    return get_date_from_yyyymmdd(file_name, 16);
                }
                else if (pref == FnsWorkFlow.Fns440TagTypeToPrefixStr(EFnsTagDocType.FNS_TAG_440_DOC__PPV))
                {
                    return get_date_from_yyyymmdd(file_name, 16);
                }
                else if (pref == FnsWorkFlow.Fns440TagTypeToPrefixStr(EFnsTagDocType.FNS_TAG_440_DOC__PPM))
                {
                    return get_date_from_yyyymmdd(file_name, 16);
                }
                else if (pref == FnsWorkFlow.Fns440TagTypeToPrefixStr(EFnsTagDocType.FNS_TAG_440_DOC__ZSN))
                {
                    return get_date_from_yyyymmdd(file_name, 16);
                }
                else if (pref == FnsWorkFlow.Fns440TagTypeToPrefixStr(EFnsTagDocType.FNS_TAG_440_DOC__ZSO))
                {
                    return get_date_from_yyyymmdd(file_name, 16);
                }
                else if (pref == FnsWorkFlow.Fns440TagTypeToPrefixStr(EFnsTagDocType.FNS_TAG_440_DOC__ZSV))
                {
                    return get_date_from_yyyymmdd(file_name, 16);
                }
                else if (pref == FnsWorkFlow.Fns440TagTypeToPrefixStr(EFnsTagDocType.FNS_TAG_440_DOC__ZSD))
                {
                    return get_date_from_yyyymmdd(file_name, 16);
                }
                else if (pref == FnsWorkFlow.Fns440TagTypeToPrefixStr(EFnsTagDocType.FNS_TAG_440_DOC__ROO))
                {
                    return get_date_from_yyyymmdd(file_name, 16);
                }
                else if (pref == FnsWorkFlow.Fns440TagTypeToPrefixStr(EFnsTagDocType.FNS_TAG_440_DOC__RPS))
                {
                    return get_date_from_yyyymmdd(file_name, 16);
                }
                else if (pref == FnsWorkFlow.Fns440TagTypeToPrefixStr(EFnsTagDocType.FNS_TAG_440_DOC__PNO))
                {
                    return get_date_from_yyyymmdd(file_name, 16);
                }
                else if (pref == FnsWorkFlow.Fns440TagTypeToPrefixStr(EFnsTagDocType.FNS_TAG_440_DOC__PPD))
                {
                    return get_date_from_yyyymmdd(file_name, 16);
                }
                else if (pref == FnsWorkFlow.Fns440TagTypeToPrefixStr(EFnsTagDocType.FNS_TAG_440_DOC__PKO))
                {
                    return get_date_from_yyyymmdd(file_name, 16);
                }
                else if (pref == FnsWorkFlow.Fns440TagTypeToPrefixStr(EFnsTagDocType.FNS_TAG_440_DOC__APN))
                {
                    return get_date_from_yyyymmdd(file_name, 16);
                }
                else if (pref == FnsWorkFlow.Fns440TagTypeToPrefixStr(EFnsTagDocType.FNS_TAG_440_DOC__APO))
                {
                    return get_date_from_yyyymmdd(file_name, 16);
                }
                else if (pref == FnsWorkFlow.Fns440TagTypeToPrefixStr(EFnsTagDocType.FNS_TAG_440_DOC__APZ))
                {
                    return get_date_from_yyyymmdd(file_name, 16);
                }
                else if (pref == FnsWorkFlow.Fns440TagTypeToPrefixStr(EFnsTagDocType.FNS_TAG_440_DOC__TRB))
                {
                    return get_date_from_yyyymmdd(file_name, 16);
                }
                else if (pref == FnsWorkFlow.Fns440TagTypeToPrefixStr(EFnsTagDocType.FNS_TAG_440_DOC__TRG))
                {
                    return get_date_from_yyyymmdd(file_name, 16);
                }
            }

            return DateTime.MinValue;
        }



        /// <summary>
        /// Computes CRC-32 over the UTF-16 little-endian bytes of str. The long CRC is cast to int
        /// in the default unchecked context, so values above int.MaxValue become negative. A null
        /// str throws.
        /// </summary>
        public static int _hash32(string str)
        {
            ICSharpCode.SharpZipLib.Checksum.Crc32 crc = new ICSharpCode.SharpZipLib.Checksum.Crc32();
            crc.Update(Encoding.Unicode.GetBytes(str));
            return (int)crc.Value;
        }

        /// <summary>
        /// Cuts left_padding characters from the start and right_padding from the end. For example
        /// "ABCDEFG" with 2 and 3 gives "CD"; a source exactly as long as both paddings gives "",
        /// and a shorter one returns "" early.
        /// </summary>
        protected static string _str_substract(string source, int left_padding, int right_padding)
        {
            string res = "";
            if (source.Length < left_padding + right_padding)
            {
                return res;
            }

            res = source.Substring(left_padding);
            res = res.Substring(0, res.Length - right_padding);
            return res;
        }

        /// <summary>
        /// Converts a position counted from the end into a start index. Names shorter than
        /// i_from_right return MinValue, which avoids a negative index.
        /// </summary>
        protected DateTime get_date_from_yyyymmdd_right(string file_name, int i_from_right)
        {
            if (file_name.Length >= i_from_right)
            {
                return get_date_from_yyyymmdd(file_name, file_name.Length - i_from_right);
            }
            return DateTime.MinValue;
        }

        /// <summary>
        /// Reads eight digits at i_from_left as yyyyMMdd and returns DateTime.MinValue when the
        /// name is too short or the digits are no calendar date; for "UNS20210214..." with offset 3
        /// the result is 2021-02-14.
        /// </summary>
        public static DateTime get_date_from_yyyymmdd(string file_name, int i_from_left)
        {
            // The length must be strictly greater than offset + 8, so digits ending the name are
            // rejected: "UNS20210214" has length 11, which is not greater than 3 + 8, so the
            // result is MinValue.
            if (file_name.Length > i_from_left + 8)
            {
                string s_year = file_name.Substring(i_from_left, 4);
                string s_month = file_name.Substring(i_from_left + 4, 2);
                string s_day = file_name.Substring(i_from_left + 6, 2);
                int n_year = 0;
                int n_month = 0;
                int n_day = 0;

                // && short-circuits, so DaysInMonth receives only a parsed year of at least 1 and
                // a month of 1 to 12. Four digits cap the year at 9999, and checking the day
                // against DaysInMonth keeps the DateTime constructor from throwing, so "20210230"
                // yields MinValue.
                if (Int32.TryParse(s_year, out n_year)
                    && Int32.TryParse(s_month, out n_month)
                    && Int32.TryParse(s_day, out n_day)
                    && n_year >= 1 && n_month >= 1 && n_month <= 12
                    && n_day >= 1 && n_day <= DateTime.DaysInMonth(n_year, n_month))
                {
                    return new DateTime(n_year, n_month, n_day);
                }
            }
            return DateTime.MinValue;
        }

        /// <summary>
        /// Decides which branch every date and prefix helper takes. Any value other than 311 or 440
        /// makes the archive-date and XSD helpers return their empty results.
        /// </summary>
        protected EFnsVolumeType volume = EFnsVolumeType.FNS_VOLUME_311;
        protected EDocIOType io_type = EDocIOType.DOC_IN;
    }
}
