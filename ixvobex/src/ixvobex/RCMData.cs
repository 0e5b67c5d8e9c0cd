/*
 * Turns PostgreSQL rows about stored files and transport deliveries into message-list rows,
 * renders them as ListView items, and loads receipt and extended details for a row on demand.
 * RMessageListElem is built either from a query row or by copying another element. Its cache
 * methods run further queries through a PsDb connection and set filled flags, so each load runs
 * once per object. RMessageList keeps the elements in a fixed array and passes the filter's column
 * setup to each of them. RCmData.get_messages connects when needed, asks a filter to fill a list,
 * and uses RCmData_Indexes to remember the connection state and the highest id, so an unchanged
 * result can be reported through not_update.
 */
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Drawing;
using System.Text;
using Npgsql;
using System.Windows.Forms;
using System.Collections;

namespace ixvobex
{
    /// <summary>
    /// One row of the message list, either a stored file (is_rex_item false) or a transport
    /// delivery record (is_rex_item true); many fields are filled for only one of the two kinds.
    /// </summary>
    public class RMessageListElem: RMessageListElemBase
    {
        public EDocType doc_internal_type;
        public EDocIOType doc_io_type;
        
        public bool is_rex_item;
        /// <summary>
        /// -1 means not set. For delivery rows file_id stays -1 and the inherited id is taken from
        /// rex_file_id; for file rows id is file_id.
        /// </summary>
        public long file_id = -1;
        public long rex_file_id = -1;

        public long rule_id = -1;
        public string rule_str_name = "";

        /// <summary>
        /// Status value from the proc_status column. The colouring code compares it whole for
        /// IES1/IES2 documents and tests single flag bits for report documents.
        /// </summary>
        public uint proc_status;
        public string str_proces_res = "";

        public int tag_id = -1;
        public string tag_name = "";

        /// <summary>
        /// DateTime.MinValue marks a timestamp that was NULL or never read; create_lv_item shows
        /// such values as an empty cell.
        /// </summary>
        public DateTime dt_create = DateTime.MinValue;
        public DateTime doc_date = DateTime.MinValue;

        public DateTime rex_t1 = DateTime.MinValue;
        public DateTime rex_t2 = DateTime.MinValue;
        public DateTime rex_dt_create = DateTime.MinValue;
        
        public string str_doc_req = "";

        public string f_short_name = "";
        public string f_path = "";
        public ERexDelivStatus rex_status;
        public string rex_from = "";

        public string rex_addr = "";
        public string rex_sb = "";
        public string rex_f_short_name = "";
        public string rex_f_path = "";
        public string rex_rule_str_name = "";
        public string tk_req = "";
        public string file_guid = "";
        public string p5_tran_status_txt = "";
        public string p5_tran_ext_status_txt = "";

        public bool is_p5 = false;

        /// <summary>
        /// Set once cache_kvit_info has finished, even if it found no receipts, so the receipt
        /// query is not repeated; qvit_info then stays null when nothing matched.
        /// </summary>
        public bool qvit_info_filled = false;
        public RQvitStruct[] qvit_info;
        /// <summary>
        /// Receipt of type DOC_TYPE_TK_KVIT, kept apart from qvit_info and filled by
        /// cache_kvit_info.
        /// </summary>
        public RQvitStruct tk_qvit_info;

        /// <summary>
        /// Guards cache_all_info so the extended-info, attachment and related-message queries run
        /// at most once per element.
        /// </summary>
        public bool ext_info_filled = false;
        public RFileExtInfo ext_info;
        /// <summary>
        /// The reader constructor sets this from the document direction and type; when it is false,
        /// both cache_kvit_info and get_tip_str skip receipts entirely.
        /// </summary>
        public bool may_have_qvit_info = true;

        /// <summary>
        /// Related messages loaded by cache_all_info for IES1, IES2 and TK receipt documents; null
        /// for other types.
        /// </summary>
        public RMessageList ext_info_out_messages;
        public RCMpsoBackupFile[] attached_files = null;

        /// <summary>
        /// Makes a copy whose receipt array, TK receipt, extended info and attachments are new
        /// objects built with their own copy constructors, so editing them leaves the source
        /// untouched. ext_info_out_messages is the one object reference shared with the source.
        /// </summary>
        public RMessageListElem(RMessageListElem other) : base(other)
        {
            this.doc_internal_type = other.doc_internal_type;
            this.is_rex_item = other.is_rex_item;
            this.id = other.id;
            file_id = other.file_id;
            rex_file_id = other.rex_file_id;
            doc_io_type = other.doc_io_type;
            
            rule_id = other.rule_id;
            rule_str_name = other.rule_str_name;        
                        
            proc_status = other.proc_status;
            str_proces_res = other.str_proces_res;

            tag_id = other.tag_id;
            tag_name = other.tag_name;
            
            dt_create = other.dt_create;
            doc_date = other.doc_date;

            rex_t1 = other.rex_t1;
            rex_t2 = other.rex_t2;
            rex_dt_create = other.rex_dt_create;
            
            str_doc_req = other.str_doc_req;
            f_short_name = other.f_short_name;
            f_path = other.f_path;

            rex_status = other.rex_status;
            rex_from = other.rex_from;
            rex_addr = other.rex_addr;
            rex_sb = other.rex_sb;
            file_guid = other.file_guid;
            rex_f_short_name = other.rex_f_short_name;
            rex_f_path = other.rex_f_path;
            rex_rule_str_name = other.rex_rule_str_name;
            tk_req = other.tk_req;

            p5_tran_status_txt = other.p5_tran_status_txt;
            p5_tran_ext_status_txt = other.p5_tran_ext_status_txt;
            is_p5 = other.is_p5;

            // A null source array stays null rather than becoming empty, so null checks keep the
            // same meaning in the copy.
            if( other.qvit_info != null )
            {
                this.qvit_info = new RQvitStruct[other.qvit_info.Length];
                for( int i = 0; i < this.qvit_info.Length;i++ )
                {
                    this.qvit_info[i] = new RQvitStruct(other.qvit_info[i]);
                }
            }

            if( other.tk_qvit_info != null )
            {
                this.tk_qvit_info = new RQvitStruct(other.tk_qvit_info);
            }
            this.qvit_info_filled = other.qvit_info_filled;

            this.ext_info_filled = other.ext_info_filled;
            if( other.ext_info != null )
            {
                this.ext_info = new RFileExtInfo(other.ext_info);
            }
            this.may_have_qvit_info = other.may_have_qvit_info;

            this.ext_info_out_messages = other.ext_info_out_messages;

            if( other.attached_files != null )
            {
                this.attached_files = new RCMpsoBackupFile[other.attached_files.Length];
                for( int i = 0; i < other.attached_files.Length;i++ )
                {
                    attached_files[i] = new RCMpsoBackupFile(other.attached_files[i]);
                }
            }
        }

        /// <summary>
        /// Reads one row of a list query. The columns read depend on is_rex_it, and both kinds of
        /// row must also carry the delivery and p5 columns read after the branch. The reader
        /// indexer throws on an unknown column name, so the feeding query has to supply every
        /// column used here.
        /// </summary>
        public RMessageListElem(NpgsqlDataReader reader, bool is_rex_it, EDocIOType _doc_io)
        {
            this.is_rex_item = is_rex_it;
            this.doc_io_type = _doc_io;
            if (is_rex_it)
            {
                doc_internal_type = EDocType.DOC_TYPE_TRANSP_FILE;
                file_id = -1;
                // The int column widens to long. A zero id is treated as a broken row and aborts
                // with RexBaseException instead of producing an element with id 0.
                rex_file_id = (int)reader["rex_file_id"];
                if (rex_file_id == 0)
                {
                    throw new RexBaseException("RMessageListElem, rex_file_id = 0", true, false);
                }
                this.id = rex_file_id;

                // For delivery rows the delivery creation time also serves as dt_create; it is
                // read again into rex_dt_create after the branch.
                if (reader["rex_dt_create"] != DBNull.Value)
                {
                    dt_create = ((DateTime)reader["rex_dt_create"]).ToLocalTime();
                }
                if (reader["rex_rule_id"] != DBNull.Value)
                {
                    this.rule_id = (long)reader["rex_rule_id"];
                }
                if (reader["rex_rule_str_name"] != DBNull.Value)
                {
                    // For delivery rows both rule-name fields get the same value, so the rule
                    // column, which shows rex_rule_str_name, and code that reads rule_str_name
                    // agree.
                    this.rule_str_name = reader["rex_rule_str_name"] as string;
                    this.rex_rule_str_name = reader["rex_rule_str_name"] as string;
                }
                if (reader["rex_f_short_name"] != DBNull.Value)
                {
                    this.f_short_name = reader["rex_f_short_name"] as string;
                }
                if (reader["rex_f_path"] != DBNull.Value)
                {
                    this.f_path = reader["rex_f_path"] as string;
                }
                
                if (reader["tr_file_guid"] != DBNull.Value)
                {
                    this.file_guid = reader["tr_file_guid"] as string;
                }
                if (reader["tk_req"] != DBNull.Value)
                {
                    this.tk_req = reader["tk_req"] as string;
                }
            }
            else
            {
                // f_file_id, doc_internal_type, dt_create and proc_status must be non-NULL. They
                // are cast without a DBNull check, and a NULL in any of them throws
                // InvalidCastException.
                file_id = (int)reader["f_file_id"];
                if (reader["rex_file_id"] != DBNull.Value)
                {
                    this.rex_file_id = (int)reader["rex_file_id"];
                }
                this.id = file_id;
                doc_internal_type = (EDocType)reader["doc_internal_type"];

                dt_create = ((DateTime)reader["dt_create"]).ToLocalTime();
                if (reader["doc_date"] != DBNull.Value)
                {
                    // doc_date keeps the value as read, without the ToLocalTime conversion applied
                    // to the other timestamps, and it is shown date-only.
                    doc_date = (DateTime)reader["doc_date"];
                }

                if (reader["s_rule_id"] != DBNull.Value)
                {
                    this.rule_id = (long)reader["s_rule_id"];
                }
                if (reader["s_rule_str_name"] != DBNull.Value)
                {
                    this.rule_str_name = reader["s_rule_str_name"] as string;
                }

                // The signed int is reinterpreted as uint. For example, -1 becomes 4294967295, so
                // every flag bit then tests as set.
                proc_status = (uint)(int)reader["proc_status"];
                if (reader["str_proc_res"] != DBNull.Value)
                {
                    this.str_proces_res = reader["str_proc_res"] as string;
                }

                if (reader["str_doc_req"] != DBNull.Value)
                {
                    this.str_doc_req = reader["str_doc_req"] as string;
                }

                if (reader["tag_id"] != DBNull.Value)
                {
                    this.tag_id = (int)reader["tag_id"];
                }
                // as string without a DBNull check: a NULL column yields null here, not the empty
                // default.
                this.f_short_name = reader["f_short_name"] as string;
                if (reader["f_path"] != DBNull.Value)
                {
                    this.f_path = reader["f_path"] as string;
                }

                if (reader["file_guid"] != DBNull.Value)
                {
                    this.file_guid = reader["file_guid"] as string;
                }
            }

            // From here on the columns are read for both kinds of row; each one keeps its default
            // when NULL.
            if (reader["p5_txt_status"] != DBNull.Value)
            {
                this.p5_tran_status_txt = reader["p5_txt_status"] as string;
            }

            if (reader["rex_dt_create"] != DBNull.Value)
            {
                rex_dt_create = ((DateTime)reader["rex_dt_create"]).ToLocalTime();
            }

            if (reader["rex_status"] != DBNull.Value)
            {
                rex_status = (ERexDelivStatus)reader["rex_status"];
            }

            // Only the presence of p5_tr_file_id matters. Any non-NULL value marks the row as p5,
            // which changes the status wording and enables the receipt_message lookup in
            // cache_all_info.
            if (reader["p5_tr_file_id"] != DBNull.Value)
            {
                this.is_p5 = true;
            }

            if (reader["rex_from"] != DBNull.Value)
            {
                this.rex_from = reader["rex_from"] as string;
            }
            if (reader["rex_t1"] != DBNull.Value)
            {
                rex_t1 = ((DateTime)reader["rex_t1"]).ToLocalTime();
            }
            if (reader["rex_t2"] != DBNull.Value)
            {
                rex_t2 = ((DateTime)reader["rex_t2"]).ToLocalTime();
            }
            if (reader["rex_addr"] != DBNull.Value)
            {
                this.rex_addr = reader["rex_addr"] as string;
            }
            if (reader["rex_rule_str_name"] != DBNull.Value)
            {
                this.rex_rule_str_name = reader["rex_rule_str_name"] as string;
            }
            if (reader["rex_f_short_name"] != DBNull.Value)
            {
                this.rex_f_short_name = reader["rex_f_short_name"] as string;
            }
            if (reader["rex_f_path"] != DBNull.Value)
            {
                this.rex_f_path = reader["rex_f_path"] as string;
            }

            // Example: an incoming DOC_TYPE_KLICO_XML_REP gives true, an outgoing one gives false,
            // and an incoming DOC_TYPE_KLICO_IES1 gives false because IES1 is not among the listed
            // types.
            this.may_have_qvit_info = (doc_io_type == EDocIOType.DOC_IN);
            this.may_have_qvit_info = this.may_have_qvit_info && (doc_internal_type == EDocType.DOC_TYPE_KLICO_G_REP || doc_internal_type == EDocType.DOC_TYPE_KLICO_K_REP || doc_internal_type == EDocType.DOC_TYPE_KLICO_XML_REP || doc_internal_type == EDocType.DOC_TYPE_TRANSP_FILE);
        }

        public override bool get_is_space_element()
        {
            return false;
        }

        /// <summary>
        /// Returns an index into the list view's image list, or -1 for no image. A delivery row
        /// with one of the three listed delivery statuses gets its image from that status. Any
        /// other delivery status falls through to the type checks, where DOC_TYPE_TRANSP_FILE
        /// yields 0.
        /// </summary>
        protected int get_img_id_from_doc_type()
        {
            EDocType dt = doc_internal_type;
            if (is_rex_item)
            {
                if (rex_status == ERexDelivStatus.DOC_REX_DLV_NOT_SET)
                {
                    return 0;
                }
                if (rex_status == ERexDelivStatus.DOC_REX_DLV_OK)
                {
                    return 6;
                }
                if (rex_status == ERexDelivStatus.DOC_REX_DLV_ERROR)
                {
                    return 7;
                }
            }
            if (dt == EDocType.DOC_TYPE_TK_KVIT)
            {
                return 5;
            }
            else
            if (dt == EDocType.DOC_TYPE_KLICO_XML_REP)
            {
                return 4;
            }
            else
            if (dt == EDocType.DOC_TYPE_TRANSP_FILE)
            {
                return 0;
            }
            else
            if (dt == EDocType.DOC_TYPE_KLICO_G_REP || dt == EDocType.DOC_TYPE_KLICO_K_REP)
            {
                return 1;
            }
            else
            if (dt == EDocType.DOC_TYPE_KLICO_IES1)
            {
                return 2;
            }
            else
            if (dt == EDocType.DOC_TYPE_KLICO_IES2)
            {
                return 3;
            }
            return -1;
        }

        /// <summary>
        /// Picks the row background and reports through use_bck_colour whether to apply it; the
        /// returned White is ignored while the flag stays false. Delivery rows are always light
        /// grey and never reach the status checks.
        /// </summary>
        protected Color get_back_item_color(ref bool use_bck_colour)
        {
            use_bck_colour = false;
            if (is_rex_item)
            {
                use_bck_colour = true;
                return Color.FromArgb(240, 240, 240);
            }
            if (
                this.doc_internal_type == EDocType.DOC_TYPE_KLICO_IES1 ||
                this.doc_internal_type == EDocType.DOC_TYPE_KLICO_IES2)
            {
                // IES1/IES2 documents compare the whole status value, so a status with any bit
                // beyond the exact constant matches neither branch and falls back to white.
                if (this.proc_status == (uint)CEDocProcStatus.DOC_PROC_STATUS_IES1_BAD ||
                    this.proc_status == (uint)CEDocProcStatus.DOC_PROC_STATUS_IES2_BAD)
                {
                    use_bck_colour = true;
                    return Color.LightSalmon;
                }
                if (this.proc_status == (uint)CEDocProcStatus.DOC_PROC_STATUS_IES1_OK)
                {
                    use_bck_colour = true;
                    return Color.Cornsilk;
                }
            }
            if (this.doc_internal_type == EDocType.DOC_TYPE_KLICO_G_REP ||
                this.doc_internal_type == EDocType.DOC_TYPE_KLICO_K_REP ||
                this.doc_internal_type == EDocType.DOC_TYPE_KLICO_XML_REP)
            {
                // Report documents test single bits, and a failure bit wins over success: a status
                // with both IES1_OK and IES2_BAD set is salmon. With IES1_OK set, any IES2 warning
                // or OK bit makes the row light cyan; otherwise it is cornsilk.
                if ((this.proc_status & (uint)CEDocProcStatus.DOC_PROC_STATUS_IES1_BAD)>0 ||
                    (this.proc_status & (uint)CEDocProcStatus.DOC_PROC_STATUS_IES2_BAD) > 0 ||
                    (this.proc_status & (uint)CEDocProcStatus.TK_PROC_STATUS_BAD) > 0)
                {
                    use_bck_colour = true;
                    return Color.LightSalmon;
                }
                if ((this.proc_status & (uint)CEDocProcStatus.DOC_PROC_STATUS_IES1_OK) > 0)
                {
                    use_bck_colour = true;
                    if ((this.proc_status & (uint)(CEDocProcStatus.DOC_PROC_STATUS_IES2_WARN | CEDocProcStatus.DOC_PROC_STATUS_IES2_OK)) > 0)
                    {
                        return Color.LightCyan;
                    }
                    return Color.Cornsilk;
                }
            }
            return Color.White;
        }

        /// <summary>
        /// Builds the ListView row by filling only the enabled columns at their configured
        /// positions; disabled columns stay empty strings. Every key looked up below must exist in
        /// columns, because a missing key returns null and the cast followed by is_on then throws
        /// NullReferenceException.
        /// </summary>
        protected override ListViewItem create_lv_item(SortedList columns)
        {
            ListViewItem lv_it = null;
            // One slot per possible column position, so each col_pos must be below
            // get_max_col_number. Every slot starts empty, so unused positions are never null.
            string[] sub_items = new string[RCMFilterBase.get_max_col_number()];
            string value;

            for( int i = 0; i < RCMFilterBase.get_max_col_number(); i++ )
            {
                sub_items[i] = "";
            }
            value = "";

            if (((RCColumn)columns["имя файла"]).is_on)
            {
                value = "";

                if (is_rex_item)
                {
                    value = rex_f_short_name;
                }
                else
                {
                    value = f_short_name;
                }
                sub_items[(columns["имя файла"] as RCColumn).col_pos] = value;
            }

            if (((RCColumn)columns["полн.путь"]).is_on)
            {
                value = "";
                
                if (is_rex_item)
                {
                    value = rex_f_path;
                }
                else
                {
                    value = f_path;
                }
                sub_items[(columns["полн.путь"] as RCColumn).col_pos] = value;
            }

            if (((RCColumn)columns["отч.дата док."]).is_on)
            {
                value = "";

                if (doc_date != DateTime.MinValue)
                {
                    value = doc_date.ToShortDateString();
                }
                sub_items[(columns["отч.дата док."] as RCColumn).col_pos] = value;
            }

            if (((RCColumn)columns["рекв. док."]).is_on)
            {
                value = "";

                value = str_doc_req;
                sub_items[(columns["рекв. док."] as RCColumn).col_pos] = value;
            }

            // The tag column always shows the same fixed text; tag_id and tag_name are not used
            // here.
            if (((RCColumn)columns["тэг"]).is_on)
            {
                value = "клико";
                sub_items[(columns["тэг"] as RCColumn).col_pos] = value;
            }

            // Delivery rows show their delivery status. File rows show a short status text only
            // when proc_status is non-zero, and an empty cell for 0.
            if (((RCColumn)columns["рез.обр."]).is_on)
            {
                if (is_rex_item)
                {
                    value = base_utils.GetStRexDelivStatus(rex_status, is_p5);
                }
                else
                if (proc_status != 0)
                {
                    value = CEDocProcStatus.get_str_short_val(proc_status, is_p5);
                }
                else
                {
                    value = "";
                }
                sub_items[(columns["рез.обр."] as RCColumn).col_pos] = value;
            }

            // Filled for every row: p5_tran_status_txt goes through RP5Helper even when it is
            // empty for rows without a p5 status.
            if (((RCColumn)columns["статус отправки ЕПВВ"]).is_on)
            {
                value = lkcb_workflow.RP5Helper.get_suggested_status_rus(this.p5_tran_status_txt);
                sub_items[(columns["статус отправки ЕПВВ"] as RCColumn).col_pos] = value;
            }            

            if (((RCColumn)columns["правило."]).is_on)
            {
                if (is_rex_item)
                {
                    value = rex_rule_str_name;
                }
                else
                {
                    value = rule_str_name;
                }
                sub_items[(columns["правило."] as RCColumn).col_pos] = value;
            }

            if (((RCColumn)columns["Кому"]).is_on)
            {
                value = rex_addr;
                sub_items[(columns["Кому"] as RCColumn).col_pos] = value;
            }

            if (((RCColumn)columns["От"]).is_on)
            {
                value = rex_from;
                sub_items[(columns["От"] as RCColumn).col_pos] = value;
            }

            // Delivery rows take rex_dt_create and file rows take dt_create. MinValue gives an
            // empty cell; any other value uses the current culture's default format.
            if (((RCColumn)columns["дата загрузки файла"]).is_on)
            {
                value = "";
                
                if( is_rex_item )
                {
                    if (rex_dt_create != DateTime.MinValue)
                    {
                        value = rex_dt_create.ToString();
                    }
                }
                else
                {
                    if (dt_create != DateTime.MinValue)
                    {
                        value = dt_create.ToString();
                    }
                }
               
                sub_items[(columns["дата загрузки файла"] as RCColumn).col_pos] = value;
            }

            if (((RCColumn)columns["дата созд.сообщ."]).is_on)
            {
                value = "";

                if (rex_t1 != DateTime.MinValue)
                {
                    value = rex_t1.ToString();
                }
                sub_items[(columns["дата созд.сообщ."] as RCColumn).col_pos] = value;
            }

            if (((RCColumn)columns["время получения ТК"]).is_on)
            {
                value = "";

                if(rex_t2!=DateTime.MinValue)
                {
                    value = rex_t2.ToString();
                }
                sub_items[(columns["время получения ТК"] as RCColumn).col_pos] = value;
            }

            if (((RCColumn)columns["Уник.Ид.Эс."]).is_on)
            {
                value = file_guid;
                sub_items[(columns["Уник.Ид.Эс."] as RCColumn).col_pos] = value;
            }

            // A negative index means no icon, so the constructor without an image index is used.
            int img_id = get_img_id_from_doc_type();
            if (img_id >= 0)
            {
                lv_it = new ListViewItem(sub_items, img_id);
            }
            else
            {
                lv_it = new ListViewItem(sub_items);
            }

            bool use_colour = false;
            Color back_col = get_back_item_color(ref use_colour);
            if (use_colour)
            {
                lv_it.BackColor = back_col;
            }

            return lv_it;
        }

        /// <summary>
        /// Builds the tooltip text: an IES1 section and an IES2 section, each listing the short
        /// text of every matching receipt, or a not-found marker when none match. Returns an empty
        /// string until cache_kvit_info has filled the receipts, or when the element cannot have
        /// receipts.
        /// </summary>
        public string get_tip_str()
        {
            StringBuilder sb = new StringBuilder();

            if (may_have_qvit_info && qvit_info_filled)
            {
                sb.Append("Квитанция ИЭС1:\r\n");
                int found = 0;
                if (qvit_info != null)
                {
                    for (int i = 0; i < qvit_info.Length; i++)
                    {
                        if (qvit_info[i].doc_int_type == EDocType.DOC_TYPE_KLICO_IES1)
                        {
                            sb.Append(qvit_info[i].short_string);
                            sb.Append("\r\n");
                            found++;
                        }
                    }
                }

                if (found == 0)
                {
                    sb.Append("<<НЕ НАЙДЕНО>>\r\n");
                }

                // Two blank lines separate the sections. Entries in qvit_info of any type other
                // than IES1 or IES2 are not listed.
                sb.Append("\r\n\r\n");
                sb.Append("Квитанция ИЭС2:\r\n");

                found = 0;
                if (qvit_info != null)
                {
                    for (int i = 0; i < qvit_info.Length; i++)
                    {
                        if (qvit_info[i].doc_int_type == EDocType.DOC_TYPE_KLICO_IES2)
                        {
                            found++;
                            sb.Append(qvit_info[i].short_string);
                            sb.Append("\r\n");
                        }
                    }
                }
                if (found == 0)
                {
                    sb.Append("<<НЕ НАЙДЕНО>>\r\n");
                }
            }

            return sb.ToString();
        }

        /// <summary>
        /// Loads the receipts linked to this document, once; it does nothing when the element
        /// cannot have receipts or they are already loaded. Each row becomes an RQvitStruct: TK
        /// receipts go to tk_qvit_info and the rest go to qvit_info in query order.
        /// </summary>
        public void cache_kvit_info(PsDb db)
        {
            NpgsqlDataReader reader = null;

            if (may_have_qvit_info && !qvit_info_filled)
            {
                qvit_info = null;
                List<RQvitStruct> qvit_list = new List<RQvitStruct>();
                // By default, receipts are the incoming files linked through s_files_inout to this
                // file as the outgoing side.
                string selector1 = " WHERE s_files_inout.file_id_out = " + file_id.ToString() + " ";
                // Transport files are matched instead through s_files rows joined on file_id_in,
                // whose str_doc_req is the fixed prefix followed by this element's file_guid and
                // whose io_type is DOC_OUT.
                if (doc_internal_type == EDocType.DOC_TYPE_TRANSP_FILE)
                {
                    selector1 = " WHERE s_files.str_doc_req = " + sql_utils.StrVal("ТКвит на исх " + file_guid) + " AND s_files.io_type = " + ((int)EDocIOType.DOC_OUT).ToString() + " ";
                }

                // Sorted by document type and then by file id, so qvit_info is grouped by type. If
                // several TK receipts exist, the last one assigned, the one with the highest file
                // id, stays in tk_qvit_info.
                string s = "SELECT file_id_out, file_id_in, s_files.dt_create as dt_create, s_files.doc_internal_type, s_files.f_short_name as short_name, s_files_ext.body_long, s_files_ext.body_short, s_files_ext.file_data  FROM s_files_inout LEFT JOIN s_files ON s_files_inout.file_id_in = s_files.file_id LEFT JOIN s_files_ext ON s_files_inout.file_id_in = s_files_ext.file_id " + selector1 + " ORDER BY s_files.doc_internal_type, s_files.file_id ";
                db.do_exec_query(s, out reader, true, true);

                while (reader.Read())
                {
                    RQvitStruct q_struct = new RQvitStruct();
                    q_struct.rex_t1 = DateTime.MinValue;
                    if (reader["dt_create"] != DBNull.Value)
                    {
                        q_struct.dt_create = ((DateTime)reader["dt_create"]).ToLocalTime();
                    }
                    if (reader["doc_internal_type"] != DBNull.Value)
                    {
                        q_struct.doc_int_type = (EDocType)((int)reader["doc_internal_type"]);
                    }
                    if (reader["file_id_in"] != DBNull.Value)
                    {
                        // file_id_in is read as long and narrowed to int for the struct.
                        q_struct.file_id = (int)((long)reader["file_id_in"]);
                    }
                    if (reader["file_data"] != DBNull.Value)
                    {
                        q_struct.f_oid = (uint)reader["file_data"];
                    }
                    // Each receipt records this element's id, narrowed to int, as its parent.
                    q_struct.parent_id = (int)this.id;
                    if (reader["short_name"] != DBNull.Value)
                    {
                        q_struct.short_f_name = reader["short_name"] as string;
                    }
                    if (reader["body_long"] != DBNull.Value)
                    {
                        q_struct.long_string = reader["body_long"] as string;
                    }
                    if (reader["body_short"] != DBNull.Value)
                    {
                        q_struct.short_string = reader["body_short"] as string;
                    }
                    if (q_struct.doc_int_type == EDocType.DOC_TYPE_TK_KVIT)
                    {
                        tk_qvit_info = q_struct;
                    }
                    else
                    {
                        qvit_list.Add(q_struct);
                    }
                }
                reader.Close();

                // qvit_info stays null when no non-TK receipt was found; get_tip_str shows that as
                // not found.
                if (qvit_list.Count > 0)
                {
                    qvit_info = new RQvitStruct[qvit_list.Count];
                    for (int i = 0; i < qvit_list.Count; i++)
                    {
                        qvit_info[i] = qvit_list[i];
                    }
                }

                // If the query or reading throws, this line is never reached, the flag stays false
                // and the next call queries again.
                qvit_info_filled = true;
            }
        }
        
        /// <summary>
        /// Loads all extended details once. Receipts come first, because fill_formatted_text below
        /// receives qvit_info and tk_qvit_info; then the stored bodies, the p5 receipt message, the
        /// attachments and, for receipt documents, the messages they relate to.
        /// </summary>
        public void cache_all_info(PsDb db)
        {
            RFileExtInfo info = new RFileExtInfo();
            NpgsqlDataReader reader = null;

            cache_kvit_info(db);

            if (!ext_info_filled)
            {
                // поиск Файл данных и тела Длинного Тела и Короткого Тела
                string sel1 = "SELECT file_data, body_short, body_long FROM s_files_ext WHERE file_id = " + id.ToString();
                // id is rex_file_id for delivery rows and file_id otherwise, so both kinds look up
                // s_files_ext by the inherited id. With no row, info keeps its defaults.
                db.do_exec_query(sel1, out reader, true, true);
                if (reader.Read())
                {
                    if (reader["file_data"] != DBNull.Value)
                    {
                        info.f_oid = (uint)reader["file_data"];
                    }
                    if (reader["body_short"] != DBNull.Value)
                    {
                        info.short_string = reader["body_short"] as string;
                    }
                    if (reader["body_long"] != DBNull.Value)
                    {
                        info.long_string = reader["body_long"] as string;
                    }
                }
                reader.Close();

                // Only incoming p5 transport files look up a receipt message, matched by
                // file_guid; only the first row is read.
                if (is_p5 && doc_io_type == EDocIOType.DOC_IN &&
                    doc_internal_type == EDocType.DOC_TYPE_TRANSP_FILE)
                {
                    string selter = "SELECT receipt_message FROM tr_msg_out WHERE guid="+sql_utils.StrVal(file_guid);
                    db.do_exec_query(selter, out reader, true, true);
                    if (reader.Read()) // is only one string
                    {
                        if (reader[0] != DBNull.Value)
                        {
                            this.p5_tran_ext_status_txt = reader[0] as string;
                        }
                    }
                    reader.Close();
                }

                // Formatting runs after the bodies and the p5 receipt text have been loaded into
                // info and this element.
                info.fill_formatted_text(this, this.qvit_info, this.tk_qvit_info);
                this.ext_info = info;
                ext_info_filled = true;

                // список прикрепленных файлов
                string selector = "SELECT * FROM s_files_atts where file_id = " + id.ToString() + " ORDER BY ord_num";
                db.do_exec_query(selector, out reader, true, true);
                List<RCMpsoBackupFile> base_f = new List<RCMpsoBackupFile>();
                while (reader.Read())
                {
                    base_f.Add(new RCMpsoBackupFile(reader));
                }
                reader.Close();
                
                // пусть файлы со всеми свойствами лежат в информации о файле
                this.attached_files = new RCMpsoBackupFile[base_f.Count];
                for (int i = 0; i < base_f.Count; i++)
                {
                    this.attached_files[i] = base_f[i];
                }

                // For IES1, IES2 and TK receipts, a special filter built from this id lists the
                // related messages, and their ListView items are prepared with that same filter.
                if (doc_internal_type == EDocType.DOC_TYPE_KLICO_IES1 ||
                    doc_internal_type == EDocType.DOC_TYPE_KLICO_IES2 ||
                    doc_internal_type == EDocType.DOC_TYPE_TK_KVIT)
                {
                    RCMFilter filter = null;
                    filter = new RCMFilter(RCMFilter.get_special_msgqvit(this.id));

                    // last_days of -1 goes in by reference, and the tag info returned through
                    // dummy is not used.
                    long last_days = -1;
                    RCTagListInfo dummy = null;

                    filter.fill_records_from_db( out this.ext_info_out_messages, db, ref last_days, out dummy);
                    if (this.ext_info_out_messages != null)
                    {
                        this.ext_info_out_messages.cache_items_for_list(filter);
                    }
                }
                else
                {
                    this.ext_info_out_messages = null;
                }
            }
        }
    }

    /// <summary>
    /// Fixed-size holder of list elements. elems may be null; get_count, get_first_elem_or_null and
    /// get_item_by_num treat null as empty.
    /// </summary>
    public class RMessageList
    {
        protected RMessageListElemBase[] elems;

        public RMessageList()
        {
            elems = null;
        }

        /// <summary>
        /// Copies the element references in list order. A null list leaves elems null; an empty
        /// list gives a zero-length array.
        /// </summary>
        public RMessageList(List<RMessageListElemBase> list_elems)
        {
            if (list_elems == null)
            {
                elems = null;
                return;
            }
            IEnumerator<RMessageListElemBase> iter = list_elems.GetEnumerator();
            elems = new RMessageListElemBase[list_elems.Count];
            int cur_pos = 0;
            while (iter.MoveNext())
            {
                elems[cur_pos++] = iter.Current;
            }
        }

        /// <summary>
        /// Maps a row index to that element's id, returning -1 for an index outside the array.
        /// </summary>
        public long get_id_by_num(int num)
        {
            if (num < 0 || num >= this.elems.Length)
            {
                return -1;
            }
            return this.elems[num].get_id();
        }

        public RMessageListElemBase get_first_elem_or_null()
        {
            if (elems == null || elems.Length == 0)
            {
                return null;
            }
            return elems[0];
        }

        public int get_count()
        {
            if (this.elems == null)
                return 0;
            return this.elems.Length;
        }

        /// <summary>
        /// Reads the filter's base type, state index, minimized flag and column config once, then
        /// hands them to each element so it prepares its ListView item for the current filter.
        /// </summary>
        public void cache_items_for_list(RCMFilterBase filter)
        {
            EFilterBaseType filt_base_type = filter.get_filter_base_type();
            int filt_index = filter.get_state_index();            
            bool is_filt_min = filter.get_is_minimized;
            SortedList columns_conf = filter.get_columns_config();

            if (this.elems != null)
            {
                for (int i = 0; i < this.elems.Length; i++)
                {
                    this.elems[i].cache_lv_item(filt_base_type, is_filt_min, filt_index, columns_conf);
                }
            }
        }

        /// <summary>
        /// Linear search for the index of the first element with the given id. An input of -1, or
        /// no match, returns -1, the same sentinel get_id_by_num uses.
        /// </summary>
        public int get_num_by_id( long id )
        {
            if( id == -1 )
            {
                return -1;
            }

            for( int i = 0; i < this.elems.Length;i++ )
            {
                if( this.elems[i].get_id() == id )
                {
                    return i;
                }
            }

            return -1;
        }

        public RMessageListElemBase get_item_by_num(int num)
        {
            if (this.elems == null)
            {
                return null;
            }
            if( num >= this.elems.Length )
            {
                return null;
            }
            if( num < 0 )
            {
                return null;
            }
            return this.elems[num];
        }

        /// <summary>
        /// Takes over b's array reference instead of copying it, so both lists share one array and
        /// the earlier contents are dropped. A null b leaves a zero-length array, giving a count of
        /// 0.
        /// </summary>
        public void append( RMessageList b )
        {
            if (b != null)
            {
                this.elems = b.elems;
            }
            else
            {
                this.elems = new RMessageListElemBase[0];
            }
        }
    }

    /// <summary>
    /// Keeps, between get_messages calls, the connection state index and the highest message id
    /// seen by the last successful load. -1 in both fields means nothing is known yet.
    /// </summary>
    class RCmData_Indexes
    {
        protected int db_conn_state;
        protected long last_max_id;

        public RCmData_Indexes()
        {
            db_conn_state = -1;
            last_max_id = -1;
        }

        public void set_to_error()
        {
            db_conn_state = -1;
            last_max_id = -1;
        }

        /// <summary>
        /// Copies both values; _other must not be null.
        /// </summary>
        public void copy_from(RCmData_Indexes _other)
        {
            this.db_conn_state = _other.db_conn_state;
            this.last_max_id = _other.last_max_id;
        }

        public int get_db_conn_state()
        {
            return this.db_conn_state;
        }

        public void set_db_conn_state(int new_db_state)
        {
            this.db_conn_state = new_db_state;
        }

        public void set_max_id(long new_msg_id)
        {
            this.last_max_id = new_msg_id;
        }

        public long get_max_id()
        {
            return this.last_max_id;
        }
    }

    /// <summary>
    /// Loads message lists through one PsDb connection, created in the constructor and reused
    /// across calls.
    /// </summary>
    class RCmData
    {
        protected RLocker _lock = new RLocker("RCmData");
        protected PsDb db_conn;

        public RCmData()
        {
            db_conn = new PsDb();
        }

        /// <summary>
        /// Returns true when the database is active and the filter loaded its records; returns
        /// false when the database is inactive or a RexDbException occurred. not_update tells the
        /// caller that the result matches the previous successful load, judged by connection state
        /// and highest id.
        /// </summary>
        public bool get_messages(RCMFilterBase filter, RCmData_Indexes indexes, 
            out RMessageList elems, 
            out bool not_update, 
            out RCTagListInfo l_info
            )
        {
            l_info = null;
            not_update = false;
            elems = null;
            bool b_ret = false;

            bool is_confirmed = filter.is_confirmed();

            try
            {
                ulong db_status = 0;
                // db_status is passed to the connection checks, so a reconnect happens only when
                // is_connected reports false for that status.
                if (TrGlobal.app_stater.is_db_active(out db_status))
                {
                    long max_id = indexes.get_max_id();

                    if (!db_conn.is_connected(db_status))
                    {
                        RPsDbConfig _db_config = TrGlobal.global_options.get_current_db_config();
                        db_conn.connect(_db_config, true, db_status);
                    }

                    // помечаем, что подключени к БД новое
                    // Поэтому подтверждение недействительно, т.к. надо выбрать все сообщения
                    if (!is_confirmed || indexes.get_db_conn_state() != db_conn.get_conn_state_index())
                    {
                        // Example: indexes hold state 3 and id 120 and the filter is confirmed. If
                        // the connection index is still 3, 120 is passed on; after a reconnect
                        // that gives index 4, or for an unconfirmed filter, -1 is passed instead.
                        max_id = -1;
                    }
                    
                    // max_id goes in by reference and comes back as the value the filter reports;
                    // it is stored into indexes below.
                    filter.fill_records_from_db(out elems, db_conn, ref max_id, out l_info);

                    if (elems != null)
                    {
                        elems.cache_items_for_list(filter);
                    }

                    // Continuing the example: state 3, a confirmed filter and 120 returned
                    // unchanged set not_update. If 125 comes back, or after the reconnect,
                    // not_update stays false.
                    if (db_conn.get_conn_state_index() == indexes.get_db_conn_state() && is_confirmed && max_id == indexes.get_max_id())
                    {
                        not_update = true;
                        // то же самое подключение к БД
                        // подтверждение действительно
                        // max_id не изменился
                        // то ничего не изменилось
                    }

                    // Stored only on the success path, so the next call compares against this
                    // load.
                    indexes.set_db_conn_state(db_conn.get_conn_state_index());
                    indexes.set_max_id(max_id);

                    b_ret = true;
                }
                else
                {
                    db_conn.disconnect();
                    b_ret = false;
                }
            }
            catch (RexDbException)
            {
                b_ret = false;
            }

            // Success always leaves the filter confirmed.
            if (b_ret)
            {
                filter.set_confirmed();
            }
            else
            {
                // Any failure resets both stored values to -1, so the next call starts from unset
                // indexes. The filter's confirmation is put back to what it was on entry.
                indexes.set_to_error();
                if (is_confirmed)
                {
                    filter.set_confirmed();
                }
                else
                {
                    filter.reset_confirmed();
                }
            }
            return b_ret;
        }
    }

    /// <summary>
    /// параметры обновления списка сообщения
    /// </summary>
    public class RCMFilterUpdateOptions
    {
        // этот параметр нужен, чтобы при обновлении правильно скорректировать растояние между записями, если переключится отображение между свернутым и развернутым
        public bool flag_was_minimized;
        public bool flag_was_maximized;

        public RCMFilterUpdateOptions()
        {
        }

        /// <summary>
        /// Null-safe copy: a null source leaves both flags false.
        /// </summary>
        public RCMFilterUpdateOptions(RCMFilterUpdateOptions _other)
        {
            if (_other != null)
            {
                flag_was_maximized = _other.flag_was_maximized;
                flag_was_minimized = _other.flag_was_minimized;
            }
        }

        public bool get_was_minimized
        {
            get
            {
                return flag_was_minimized;
            }
        }

        public bool get_was_maximized
        {
            get
            {
                return flag_was_maximized;
            }
        }
    }
}
