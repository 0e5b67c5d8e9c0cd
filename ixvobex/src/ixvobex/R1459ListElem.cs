/*
 * Wraps one row of a 1459 file listing, read from a Postgres query, and turns it into WinForms
 * list and tree items. A row is one of three kinds: a document file, a transport archive (the FTS
 * or the KESDT kind), or a placeholder "space" row. Which kind it is follows from comparing `id`
 * with `tr_fts_id` and `tr_kesdt_id`. The reader constructor fills the fields and already masks
 * and derives values by row kind, so later display code relies on that filtering. The status
 * helpers turn `doc_proc_status` bits and dates into Russian status text, and `create_lv_item` and
 * `create_node_item` place that text into columns and nodes. `cache_info` must run before
 * `get_full_info` and `body_content` return anything but their initial values.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using System.Collections;
using Npgsql;
using System.IO;



namespace ixvobex 
{
    public class R1459ListElem : RMessageListElemBase
    {
        /// <summary>
        /// Prefix put in front of the acceptance statuses built by `get_disp_proc_status_abs`,
        /// `get_disp_proc_status` and `cache_info`; it is public and static, so changing it changes
        /// every instance's text.
        /// </summary>
        static public string abs_ko_name = "АСВКБ";

        /// <summary>
        /// True only when the parameterless constructor built the element. The reader constructor
        /// leaves it at the bool default, false.
        /// </summary>
        protected bool is_space_elem;

        public DateTime dt_doc_date = DateTime.MinValue;
        public DateTime dt_create = DateTime.MinValue;
        public DateTime dt_proc_date = DateTime.MinValue;
        /// <summary>
        /// Time of the CB event (`evt_time_cb`); every CB status string needs it set, not
        /// `MinValue`.
        /// </summary>
        public DateTime cb_proc_date = DateTime.MinValue;

        protected string file_name_short = "";
        protected string file_name_short_ko_kvit = "";

        /// <summary>
        /// -1 means the row has no linked FTS archive. `is_doc_item` and the other kind checks
        /// compare `id` against this value.
        /// </summary>
        protected long tr_fts_id = -1;
        protected string tr_fts_fname = "";
        protected long tr_kesdt_id = -1;
        protected string tr_kesdt_fname = "";

        protected string out_check_status_short = "";
        protected string out_check_status_long = "";
        protected DateTime send_time_cb = DateTime.MinValue;

        /// <summary>
        /// Raw `doc_state` column; only values 1, 2 and 8 change behaviour here.
        /// </summary>
        protected uint doc_state;

        /// <summary>
        /// Bit set of processing flags, read as `int` and reinterpreted as `uint`. For transport
        /// rows the reader constructor masks it, so only the kept bits reach the display code.
        /// </summary>
        public uint doc_proc_status;


        public string org_name = "";


        protected EDocIOType  doc_io_type = EDocIOType.DOC_IN;

        protected EDoc1459InternalType doc_type;
        protected E1459DocViewStyle view_style = E1459DocViewStyle.DOC_VIEW_STYLE_1459_IN_ARCH;
        protected int tr_fts_fcount;
	    protected int tr_kesdt_fcount;


        protected int kesdt_gen_count;

        /// <summary>
        /// The four values stay -1 unless one full set of four columns is non-null.
        /// `create_lv_item` shows them only when all four are above -1.
        /// </summary>
        protected int _g0 = -1;
        protected int _n0 = -1;
        protected int _g1 = -1;
        protected int _n1 = -1;

        /// <summary>
        /// Placeholder shown through `body_content` until `cache_info` overwrites it for receipt
        /// and CB-notice types.
        /// </summary>
        protected string inf_body_content = "<<ДАННЫЕ НЕ ЗАГРУЖЕНЫ>>";

        protected long fk_doc_root_id;
        /// <summary>
        /// Empty until `cache_info` builds it; `get_full_info` returns it unchanged.
        /// </summary>
        protected string summary_text_info = "";

        private string _precheck_err_short = "";

        /// <summary>
        /// Builds a placeholder row. The list renders it as "..." in every column, and it never
        /// counts as a document or FTS/KESDT transport row.
        /// </summary>
        public R1459ListElem()
        {
            is_space_elem = true;
        }

        /// <summary>
        /// Copies every field declared in this class, including the cached summary and body text,
        /// so a copy taken after `cache_info` needs no second database query.
        /// </summary>
        public R1459ListElem(R1459ListElem other) : base(other)
        {
            view_style = other.view_style;

            is_space_elem = other.is_space_elem;
            doc_state = other.doc_state;
            doc_type = other.doc_type;

            tr_fts_id = other.tr_fts_id;
            tr_fts_fname = other.tr_fts_fname;
            tr_fts_fcount = other.tr_fts_fcount;

            tr_kesdt_id = other.tr_kesdt_id;
            tr_kesdt_fname = other.tr_kesdt_fname;
            tr_kesdt_fcount = other.tr_kesdt_fcount;
        
            file_name_short = other.file_name_short;
	        file_name_short_ko_kvit = other.file_name_short_ko_kvit;

            doc_proc_status = other.doc_proc_status;
            out_check_status_short = other.out_check_status_short;
            out_check_status_long = other.out_check_status_long;

            dt_doc_date = other.dt_doc_date;

            send_time_cb = other.send_time_cb;

            kesdt_gen_count = other.kesdt_gen_count;

            dt_create = other.dt_create;

            dt_proc_date = other.dt_proc_date;

            cb_proc_date = other.cb_proc_date;

            org_name = other.org_name; // наименование организации
            fk_doc_root_id = other.fk_doc_root_id;
        

            doc_io_type = other.doc_io_type;

            _g0 = other._g0;
            _g1 = other._g1;
            _n0 = other._n0;
            _n1 = other._n1;

            summary_text_info = other.summary_text_info;
	        inf_body_content =  other.inf_body_content;
            _precheck_err_short = other._precheck_err_short;            
        }

        /// <summary>
        /// A document row is any non-placeholder row whose `id` matches neither archive id. For
        /// example, `id` 10 with `tr_fts_id` 3 and `tr_kesdt_id` -1 is a document.
        /// </summary>
        public bool is_doc_item()
        {
            if (is_space_elem)
                return false;

            if ((id != tr_fts_id)&&(id != tr_kesdt_id))
                return true;

            return false;
        }

        /// <summary>
        /// Unlike the other kind checks, this one does not look at `is_space_elem`; it only
        /// compares ids.
        /// </summary>
        public bool is_tran_item()
        {
            return ((id == tr_fts_id)||(id == tr_kesdt_id));
        }

        public bool is_fts_tran_item()
        {
            if (is_space_elem)
                return false;

            return (id == tr_fts_id);
        }

        public bool is_kesdt_tran_item()
        {
            if (is_space_elem)
                return false;

            return (id == tr_kesdt_id);
        }


        /// <summary>
        /// Returns the file count of the archive that matches the current view: FTS for the
        /// incoming archive view, KESDT for the outgoing one, 0 otherwise.
        /// </summary>
        public int get_tr_f_count()
        {
            if (view_style == E1459DocViewStyle.DOC_VIEW_STYLE_1459_IN_ARCH)
                return (tr_fts_fcount);
           
            if (view_style == E1459DocViewStyle.DOC_VIEW_STYLE_1459_OUT_ARCH)
                return (tr_kesdt_fcount);

            return 0;
        }

        /// <summary>
        /// Reads one joined row. The columns `file_id`, `io_type`, `doc_proc_status`, `doc_state`
        /// and `dt_create` are cast without a null check, so each must be non-null and of the cast
        /// type, or the cast throws. `doc_type` and `doc_date` must also be present for document
        /// rows.
        /// </summary>
        public R1459ListElem(NpgsqlDataReader reader, bool _is_tran_file, E1459DocViewStyle _view_style)
        {
             view_style = _view_style;
	
            id = (int)reader["file_id"];
            if (reader["tr_fts_id"] != DBNull.Value)
                tr_fts_id = (int)reader["tr_fts_id"];
            if (reader["tr_kesd_id"] != DBNull.Value)
                tr_kesdt_id = (int)reader["tr_kesd_id"];

            // For a transport listing, the row's identity becomes the archive id. Every later
            // `is_doc_item` call then returns false for it. If the archive id column was NULL,
            // `id` becomes -1, which still equals the -1 default and so counts as a transport row.
            if (_is_tran_file && (view_style == E1459DocViewStyle.DOC_VIEW_STYLE_1459_IN_ARCH))
            {
                id = tr_fts_id;
                doc_type = EDoc1459InternalType.DOC_TYPE_1459_TRANSP_FILE_TO_KO;
            }
            
            if (_is_tran_file && (view_style == E1459DocViewStyle.DOC_VIEW_STYLE_1459_OUT_ARCH))
            {
                id = tr_kesdt_id;
                doc_type = EDoc1459InternalType.DOC_TYPE_1459_TRANSP_FILE_FROM_KO;
            }

            // Send time is taken for every row except FTS transport rows in the incoming archive
            // view.
            if ( (!((view_style == E1459DocViewStyle.DOC_VIEW_STYLE_1459_IN_ARCH) && _is_tran_file)) &&
                 (reader["send_time_cb"] != DBNull.Value) )
                send_time_cb = (DateTime)reader["send_time_cb"];
        
            // `id` may have just been replaced above, so this check already sees the final row
            // kind.
            if (is_doc_item()) 
            {
                doc_type = (EDoc1459InternalType)((int)reader["doc_type"]);
                if (reader["emsg_root_id"] != DBNull.Value)
                    fk_doc_root_id = (int)reader["emsg_root_id"];
            }
            else
            {
                // For archive rows in the incoming view, the `_g`/`_n` column set is preferred.
                // The `_sf_` set is used only when the first set has a NULL. When both sets are
                // incomplete, the four fields stay at -1.
                if (view_style == E1459DocViewStyle.DOC_VIEW_STYLE_1459_IN_ARCH)
                {
                    if ((reader["_g0"] != DBNull.Value) && (reader["_g1"] != DBNull.Value) &&
                        (reader["_n0"] != DBNull.Value) && (reader["_n1"] != DBNull.Value))
                    {
                        _g0 = (int)reader["_g0"];
                        _g1 = (int)reader["_g1"];
                        _n0 = (int)reader["_n0"];
                        _n1 = (int)reader["_n1"];
                    }
                    else if ((reader["_sf_g0"] != DBNull.Value) && (reader["_sf_g1"] != DBNull.Value) &&
		                    (reader["_sf_n0"] != DBNull.Value) && (reader["_sf_n1"] != DBNull.Value))
                    {
			            _g0 = (int)reader["_sf_g0"];
			            _g1 = (int)reader["_sf_g1"];
			            _n0 = (int)reader["_sf_n0"];
			            _n1 = (int)reader["_sf_n1"];
		            }
                }
            }

            // A smallint 1 means incoming; any other value, including 0, means outgoing.
            if ((short)reader["io_type"] == (short)1)
                doc_io_type = EDocIOType.DOC_IN;
            else
                doc_io_type = EDocIOType.DOC_OUT;

	

            // `as string` gives null when the column is NULL. For transport rows the name is
            // replaced by the archive's own name below.
            file_name_short = reader["f_short_name"] as string;
            if (reader["tr_fts_name"] != DBNull.Value)
            {
                tr_fts_fname = reader["tr_fts_name"] as string;
                if (is_fts_tran_item())
                    file_name_short = tr_fts_fname;
            }
		
            if (reader["tr_kesd_name"] != DBNull.Value)
            {
                tr_kesdt_fname = reader["tr_kesd_name"] as string;
                if (is_kesdt_tran_item())
                    file_name_short = tr_kesdt_fname;
            }

	
	        if (reader["tr_fts_count"] != DBNull.Value)
	            tr_fts_fcount = (int)reader["tr_fts_count"];
	        if (reader["tr_kesd_count"] != DBNull.Value)
		        tr_kesdt_fcount = (int)reader["tr_kesd_count"];
	

            // Transport rows keep only some bits. FTS rows keep 0x40 and 0x80 (mask 0xC0). Other
            // non-document rows keep 0x04, 0x40, 0x400 and 0x800 (mask 0xC44). For example, 0x0FFF
            // & 0xC44 = 0xC44 and 0x0FFF & 0xC0 = 0xC0.
            doc_proc_status = (uint)((int)reader["doc_proc_status"]);
	        if (!is_doc_item())
            {
                if (is_fts_tran_item())
                    doc_proc_status &= 0xC0;
                else
                    doc_proc_status &= 0xC44;
	        }

            doc_state = (uint)((int)reader["doc_state"]);
	
            if (reader["precheck_err_short"] != DBNull.Value)
                _precheck_err_short = reader["precheck_err_short"] as string;

            // Remarks are set only for documents in state 1 with bit 0x04 or 0x02. The long text
            // falls back to the short one when the long column is NULL or empty.
            if ((is_doc_item())&&(doc_state == 1))
            {
                if (((doc_proc_status & 0x04) > 0)||((doc_proc_status & 0x02) > 0))
                {
                    out_check_status_short = _precheck_err_short;  
                    if (reader["precheck_err_long"] != DBNull.Value)
                        out_check_status_long = reader["precheck_err_long"] as string;
                    if (out_check_status_long == "")
                        out_check_status_long = out_check_status_short;
                }
            }

            // For FTS archives, the short remark is run through
            // `Doc1459Errors.get_only_archive_errors_short_msgs`. When both conditions above are
            // false, the remark fields stay empty.
            if ((is_fts_tran_item())&&(doc_state == 1))
            {
                if ((doc_proc_status & 0x04) > 0)
                    out_check_status_short = Doc1459Errors.get_only_archive_errors_short_msgs(_precheck_err_short);  
            }

            if (reader["proc_date"] != DBNull.Value)
                dt_proc_date = (DateTime)reader["proc_date"];
            // Must run before the branch below, because transport rows use `dt_proc_date` and keep
            // only its date part.
            dt_create = (DateTime)(reader["dt_create"]);
            if (is_doc_item())
            {
                dt_doc_date = (DateTime)(reader["doc_date"]);
            }
            else
            {
                // Archive rows have no `doc_date` column value here, so the date is derived from
                // the archive file name by `Doc1459DbFactory.read_tran_file_date_by_name`.
                dt_doc_date = Doc1459DbFactory.read_tran_file_date_by_name(file_name_short);
                if (dt_proc_date != DateTime.MinValue)
                    dt_proc_date = dt_proc_date.Date;
            }

            if (is_doc_item() && (reader["str_doc_req"] != DBNull.Value)) 
                org_name = reader["str_doc_req"] as string;  // наименование организации

            if (reader["evt_time_cb"] != DBNull.Value)
                cb_proc_date = (DateTime)reader["evt_time_cb"];

            if (is_doc_item() && (reader["related_ko_es_fname"] != DBNull.Value))
                file_name_short_ko_kvit = reader["related_ko_es_fname"] as string;
        }


        /// <summary>
        /// Lets the base list code tell placeholder rows from real ones.
        /// </summary>
        public override bool get_is_space_element()
        {
            return is_space_elem;
        }

        /// <summary>
        /// FTS and KESDT archive rows play the role the base class asks about through this
        /// override.
        /// </summary>
        public override bool get_is_min_max_element()
        {
            return is_tran_item();
        }

        // Функции-помошники для свойств
        public string get_disp_proc_status_abs()
        {
	        // Only documents get a status. Bit 0x10 is tested first, so when both 0x10 and 0x20
	        // are set the "принят" text wins. Both cases need a processing date; without one the
	        // result is "".
	        if (is_doc_item())
            {
                if (((doc_proc_status & 0x010) > 0) && (dt_proc_date != DateTime.MinValue))
                    return (abs_ko_name + ":" + (base_utils.date_time_to_string_ai(dt_proc_date) + " - принят"));
                if (((doc_proc_status & 0x020) > 0) && (dt_proc_date != DateTime.MinValue))
                    return (abs_ko_name + ":" + (base_utils.date_time_to_string_ai(dt_proc_date)) + " - НЕ принят");
	        }

	        return "";
        }

        /// <summary>
        /// Builds the "Статус обработки" column text by view. In the incoming view it matches
        /// `get_disp_proc_status_abs`. A document in any view other than these two returns "",
        /// because the KESDT check below is false for documents.
        /// </summary>
        public string get_disp_proc_status()
        {
            if (is_doc_item())
            {
                if (view_style == E1459DocViewStyle.DOC_VIEW_STYLE_1459_IN_ARCH)
                {
                    if (((doc_proc_status & 0x010) > 0) && (dt_proc_date != DateTime.MinValue))
                        return (abs_ko_name + ":" + (base_utils.date_time_to_string_ai(dt_proc_date)) + " - принят");
                    if (((doc_proc_status & 0x020) > 0) && (dt_proc_date != DateTime.MinValue))
                        return (abs_ko_name + ":" + (base_utils.date_time_to_string_ai(dt_proc_date)) + " - НЕ принят");
                }

                // In the outgoing view no processing date is needed. 0x20 is tested after 0x10, so
                // it overwrites it. CB parts are appended for 0x800 and then 0x400, and both are
                // appended when both bits are set with a CB date. For example, 0x10|0x400 gives
                // prefix + ": принят, ЦБ: принят (date)".
                if (view_style == E1459DocViewStyle.DOC_VIEW_STYLE_1459_OUT_ARCH)
                {
                    string res_str = "";
                    if ((doc_proc_status & 0x010) > 0)                    
                        res_str = abs_ko_name + ": принят";
                    if ((doc_proc_status & 0x020) > 0)                    
                        res_str = abs_ko_name + ": НЕ принят";
                    if (((doc_proc_status & 0x0800) > 0) && (cb_proc_date != DateTime.MinValue))                    
                    {
                        res_str += ", ЦБ: НЕ принят";
                        res_str += " (" + base_utils.date_time_to_string_ai(cb_proc_date) + ")";
                    }
                    if (((doc_proc_status & 0x0400) > 0) && (cb_proc_date != DateTime.MinValue))                    
                    {
                        res_str += ", ЦБ: принят";
                        res_str += " (" + base_utils.date_time_to_string_ai(cb_proc_date) + ")";
                    }
                    return res_str;
                }
            }

            // KESDT archive rows show only the CB result. 0x800 is tested first, so it wins over
            // 0x400; without `cb_proc_date` the result is "".
            if (is_kesdt_tran_item())          
            {
                // доп. статусы ЦБ
                if (((doc_proc_status & 0x0800) > 0)&&(cb_proc_date != DateTime.MinValue))
                    return "ЦБ: НЕ принят" + " (" + base_utils.date_time_to_string_ai(cb_proc_date) + ")";
                if (((doc_proc_status & 0x0400) > 0)&&(cb_proc_date != DateTime.MinValue))
                    return "ЦБ: принят" + " (" + base_utils.date_time_to_string_ai(cb_proc_date) + ")";
            }

            return "";
        }

        /// <summary>
        /// Same bit precedence as above, with 0x800 first. `show_cb` only decides whether the "ЦБ:
        /// " prefix is written, so both variants are empty under the same conditions.
        /// </summary>
        public string get_disp_proc_status_cb(bool show_cb = true)
        {
            if (show_cb)
            {
                // доп. статусы ЦБ
                if (((doc_proc_status & 0x0800) > 0)&&(cb_proc_date != DateTime.MinValue))
                    return "ЦБ: НЕ принят" + " (" + base_utils.date_time_to_string_ai(cb_proc_date) + ")";
                if (((doc_proc_status & 0x0400) > 0)&&(cb_proc_date != DateTime.MinValue))
                    return "ЦБ: принят" + " (" + base_utils.date_time_to_string_ai(cb_proc_date) + ")";
            }
            else
            {
                // доп. статусы ЦБ
                if (((doc_proc_status & 0x0800) > 0)&&(cb_proc_date != DateTime.MinValue))
                    return "НЕ принят" + " (" + base_utils.date_time_to_string_ai(cb_proc_date) + ")";
                if (((doc_proc_status & 0x0400) > 0)&&(cb_proc_date != DateTime.MinValue))
                    return "принят" + " (" + base_utils.date_time_to_string_ai(cb_proc_date) + ")";
            }

            return "";
        }

        /// <summary>
        /// Returns "" until `cache_info` has been called on this instance.
        /// </summary>
        public string get_full_info()
        {
            return (summary_text_info);
        }


        /// <summary>
        /// Rebuilds `summary_text_info` from a fresh query. Document rows read `s_1459_files`;
        /// transport rows read `s_1459_tr_files`. It returns at once for a null connection or a
        /// placeholder row, leaving the previous summary in place. Rows with `id` -1 end with an
        /// empty summary.
        /// </summary>
        public void cache_info(PsDb db_conn)
        {
	        // обязательно - db_conn не null
	        if (db_conn == null) return;

	        // проверки
	        if (is_space_elem) return;

	        NpgsqlDataReader rd = null;

	
	        // Cleared before any query, so a row that is not found afterwards shows an empty
	        // summary rather than stale text.
	        summary_text_info = "";
            bool is_found = false;
            string sh = "  ";


	        // Every query below closes its reader before the next one runs on the same connection.
	        if (is_doc_item()&&(id != -1))
	        {
		        string f_path_backup = "";
                string f_path_cache = "";

                // These start from the row's own links. For receipt types, the links of the root
                // document replace them below.
                string tran_f_fts_name = tr_fts_fname;
                string tran_f_kesdt_name = tr_kesdt_fname;

                db_conn.do_exec_query("SELECT * FROM s_1459_files WHERE file_id = " + id.ToString(), out rd, true, true);
                string precheck_err_long = "";
                if (rd.Read())
                {
                    if (rd["f_path_backup"] != DBNull.Value)
                        f_path_backup = rd["f_path_backup"] as string;
                    if (rd["f_path_cache"] != DBNull.Value)
                        f_path_cache = rd["f_path_cache"] as string;
                    if (rd["precheck_err_long"] != DBNull.Value)
                        precheck_err_long = rd["precheck_err_long"] as string;

                    is_found = true;
                }
                rd.Close();

		        // если был квит - достаем ссылку на исходный архив 1459
		        if ((doc_type == EDoc1459InternalType.DOC_TYPE_1459_KVIT_FE)||(doc_type == EDoc1459InternalType.DOC_TYPE_1459_KVIT_FE_SF))
		        {
			        // A zero root id means no linked source, so the second query is skipped and
			        // the row's own archive names remain.
			        if (fk_doc_root_id != 0)
			        {
                        db_conn.do_exec_query("SELECT * FROM s_1459_files WHERE file_id = " + fk_doc_root_id.ToString(), out rd, true, true);
                        if (rd.Read())
                        {
                            if (rd["tr_fts_name"] != DBNull.Value)
                                tran_f_fts_name = rd["tr_fts_name"] as string;
                            if (rd["tr_kesd_name"] != DBNull.Value)
                                tran_f_kesdt_name = rd["tr_kesd_name"] as string;                                
                        }
                        rd.Close();
			        }
		        }

		        // Receipt and CB-notice rows use the long check text as their body. This happens
		        // before the `is_found` check, so a missing row sets the body to "".
		        if ((doc_type == EDoc1459InternalType.DOC_TYPE_1459_KVIT_FE)||(doc_type == EDoc1459InternalType.DOC_TYPE_1459_KVIT_FE_SF)||
			        (doc_type == EDoc1459InternalType.DOC_TYPE_1459_UV_CB_TRAN)||(doc_type == EDoc1459InternalType.DOC_TYPE_1459_UV_CB_TRAN_SF))
		        {
			        inf_body_content = precheck_err_long;
		        }
		
		        if (!is_found) return;

		        // тип
		        summary_text_info +=  (sh + "Тип: ");
                if (doc_type == EDoc1459InternalType.DOC_TYPE_1459_IN_DOC)
                    summary_text_info += "таможенная декл. от ФТС - (DT)";
                if (doc_type == EDoc1459InternalType.DOC_TYPE_1459_IN_DOC_SF)
                    summary_text_info += "стат.форма от ФТС - (SF)";
                if (doc_type == EDoc1459InternalType.DOC_TYPE_1459_IN_ARJ_LIST)
                    summary_text_info += "файл перечня архива ФТС";
                if (doc_type == EDoc1459InternalType.DOC_TYPE_1459_KVIT_FE)
                    summary_text_info += "исходящяя квитанция банка на DT-файл";
                if (doc_type == EDoc1459InternalType.DOC_TYPE_1459_KVIT_FE_SF)
                    summary_text_info += "исходящяя квитанция банка на SF-файл";
                if ((doc_type == EDoc1459InternalType.DOC_TYPE_1459_UV_CB_TRAN)||
                    (doc_type == EDoc1459InternalType.DOC_TYPE_1459_UV_CB_TRAN_SF)) 
                    summary_text_info += "уведомление о принятии(непринятии) архивного файла банка - ЦБ";
                summary_text_info += "\r\n";

		
		        // Порядок. номер
                if ((doc_type == EDoc1459InternalType.DOC_TYPE_1459_IN_DOC)||
                    (doc_type == EDoc1459InternalType.DOC_TYPE_1459_KVIT_FE)||
                    (doc_type == EDoc1459InternalType.DOC_TYPE_1459_KVIT_FE_SF)||
                    (doc_type == EDoc1459InternalType.DOC_TYPE_1459_IN_DOC_SF))
		        {
                    int seq_num = 0;
                    int year_num = 0;
                    // Reads the sequence fields at fixed positions, so `file_name_short` must be
                    // at least 50 characters long, or `Substring` throws
                    // `ArgumentOutOfRangeException`. The two digits at index 38 follow a literal
                    // "20". The ten characters at index 40 are padded to seven digits, so seq_num
                    // 42 prints as "0000042". Non-numeric text skips the line.
                    if (Int32.TryParse(file_name_short.Substring(40, 10), out seq_num) &&
                        Int32.TryParse(file_name_short.Substring(38, 2), out year_num))
			        {
                        summary_text_info += sh + "Порядковый номер: 20" + year_num.ToString("D2") + "/" + seq_num.ToString("D7");
                        summary_text_info += "\r\n";
			        }
		        }
		
		        // Даты
                summary_text_info += sh + "Дата загрузки в систему: " + base_utils.date_time_to_string_ai(dt_create) + "\r\n";
		

                // Only incoming document types list the input-control error, the document date and
                // the organisation name.
                if ((doc_type == EDoc1459InternalType.DOC_TYPE_1459_IN_DOC)||(doc_type == EDoc1459InternalType.DOC_TYPE_1459_IN_DOC_SF))
		        {
			        // Результат обработки ФТС
			        if (out_check_status_long != "")
                        summary_text_info += sh + "Ошибка входного контроля:" + out_check_status_long + "\r\n\r\n";
			
			        // Наименование организации и дата документа 
			        summary_text_info += sh + "Дата документа: " + base_utils.date_time_to_string_ai(dt_doc_date) + "\r\n";
			        summary_text_info += sh + "Наименование орг.: " + org_name + "\r\n";
		        }
		
                if ((doc_type == EDoc1459InternalType.DOC_TYPE_1459_KVIT_FE)||(doc_type == EDoc1459InternalType.DOC_TYPE_1459_KVIT_FE_SF)||
                    (doc_type == EDoc1459InternalType.DOC_TYPE_1459_UV_CB_TRAN)||(doc_type == EDoc1459InternalType.DOC_TYPE_1459_UV_CB_TRAN_SF))
		        {
			        summary_text_info += sh + "Дата/время проверки: " + base_utils.date_time_to_string_ai(dt_doc_date) + "\r\n";
		        }
                if (send_time_cb != DateTime.MinValue)
                    summary_text_info += sh + "Время отправки в ЦБ квит.банка (RC): " + base_utils.date_time_to_string_ai(send_time_cb) + "\r\n";

		
		        // Результат обработки
                if ((doc_type == EDoc1459InternalType.DOC_TYPE_1459_IN_DOC)||(doc_type == EDoc1459InternalType.DOC_TYPE_1459_KVIT_FE)||
                    (doc_type == EDoc1459InternalType.DOC_TYPE_1459_KVIT_FE_SF)||(doc_type == EDoc1459InternalType.DOC_TYPE_1459_IN_DOC_SF))
                {
                    // Receipts report the raw short check text. Incoming documents use the
                    // acceptance text, or a placeholder when it is empty.
                    if ((doc_type == EDoc1459InternalType.DOC_TYPE_1459_KVIT_FE)||(doc_type == EDoc1459InternalType.DOC_TYPE_1459_KVIT_FE_SF))
                        summary_text_info += (sh + "Результат обработки " + abs_ko_name + ": " +  _precheck_err_short + "\r\n");
                    else
                    {
                        string res_str = "<<Информация о квитировании отсутствует>>";
                        if (get_disp_proc_status_abs() != "") res_str = get_disp_proc_status_abs();
                        summary_text_info += (sh + "Результат обработки: " + res_str + "\r\n");
                    }

                    string res_cb_str = "<<Квитанций от ЦБ не поступало>>";
                    // The test uses the prefixed variant but prints the unprefixed one; both
                    // return "" under the same conditions, so the test still decides correctly.
                    if (get_disp_proc_status_cb() != "") res_cb_str = get_disp_proc_status_cb(false);
                    summary_text_info += (sh + "Статус обработки ЦБ: " + res_cb_str + "\r\n");

                    if (tran_f_fts_name != "")
                        summary_text_info += (sh + "Связанный архив ФТС:" + tran_f_fts_name + "\r\n");
				   
                    if (tran_f_kesdt_name != "")
                        summary_text_info += (sh + "Связанный исходящий архив банка:" + tran_f_kesdt_name + "\r\n");
                }
                if ((doc_type == EDoc1459InternalType.DOC_TYPE_1459_UV_CB_TRAN)||(doc_type == EDoc1459InternalType.DOC_TYPE_1459_UV_CB_TRAN_SF))
                    summary_text_info += (sh + "Результат обработки: " + _precheck_err_short + "\r\n");

		
		        // Путь к фалу
		        summary_text_info += (sh + "Путь к файлу (бэкап): ");
		        // The backup path is stored as a directory, so the short file name is joined onto
		        // it with a backslash.
		        if (f_path_backup != "")		
                    summary_text_info += (f_path_backup + "\\" + file_name_short);
		        else
			        summary_text_info += ("<<на настоящ. момент - в бэкап не выгружался>>");
		        summary_text_info += "\r\n";
		
		        summary_text_info += (sh + "Путь на локальный кэш сервера: ");
		        if (f_path_cache != "")		
                    summary_text_info += (f_path_cache);
		        else
			        summary_text_info += ("<<не найдено>>");
		        summary_text_info += "\r\n";

                // The record id ends the text without a trailing line break.
                summary_text_info += sh + "RCollector$ID: " + id.ToString();
	        }
	        else
	        {
		        // данные по архиву
		        if (is_tran_item()&&(id != -1))
		        {
			        // Archive branch: unlike the document branch, a row that is not found still
			        // yields a summary built from default values.
			        string f_path_backup = "";
			        string f_path_backup_svk = "";
                    string f_path_cache = "";
                    DateTime f_dt_create = DateTime.MinValue;

                    db_conn.do_exec_query("SELECT * FROM s_1459_tr_files WHERE tr_file_id = " + id.ToString(), out rd, true, true);
                    if (rd.Read())
                    {
                        if (rd["f_path_backup"] != DBNull.Value)
                            f_path_backup = rd["f_path_backup"] as string;
                        if (rd["f_path_cache"] != DBNull.Value)
                            f_path_cache = rd["f_path_cache"] as string;
                        if (rd["f_path_backup_svk"] != DBNull.Value)
                            f_path_backup_svk =  rd["f_path_backup_svk"] as string;
                        if (rd["dt_create"] != DBNull.Value)
                            f_dt_create = (DateTime)rd["dt_create"];

                        // Also refreshes `kesdt_gen_count` for `get_tran_kesdt_gen_count`. The
                        // `gen_count` column must be a non-null smallint whenever a row is found.
                        kesdt_gen_count = (short)rd["gen_count"];
                    }
                    rd.Close();

			        // тип
			        summary_text_info +=  (sh + "Тип: ");
                    if (view_style == E1459DocViewStyle.DOC_VIEW_STYLE_1459_IN_ARCH)
			        {
                        summary_text_info += "Входящий архив ФТС\r\n";
                        summary_text_info += sh + "Количество файлов ЭС в архиве: " + tr_fts_fcount.ToString() + "\r\n";
			        }
                    // The `else` below pairs only with this outgoing-view test, so incoming
                    // archives, and any other view, get the "Дата загрузки в систему" line.
                    if (view_style == E1459DocViewStyle.DOC_VIEW_STYLE_1459_OUT_ARCH)
			        {
                        summary_text_info += "Исходящий архив банка\r\n";
                        summary_text_info += sh + "Количество файлов ЭС в архиве: " + tr_kesdt_fcount.ToString() + "\r\n";
                        summary_text_info += sh + "Дата формирования и отправки (RCollector): " + base_utils.date_time_to_string_ai(f_dt_create) + "\r\n";
			        }
                    else summary_text_info += sh + "Дата загрузки в систему: " + base_utils.date_time_to_string_ai(f_dt_create) + "\r\n";
	
			        // Даты
			        summary_text_info += sh + "Отчетная дата архива: " + base_utils.date_time_to_string_ai(dt_doc_date) + "\r\n";
		
			        string res_cb_str = "<<Квитанций от ЦБ не поступало>>";
			        // The status line appears only in the outgoing view, and here the text keeps
			        // its "ЦБ: " prefix.
			        if (get_disp_proc_status_cb() != "") res_cb_str = get_disp_proc_status_cb();
			        if (view_style == E1459DocViewStyle.DOC_VIEW_STYLE_1459_OUT_ARCH)
				        summary_text_info += sh + "Статус обработки: " + res_cb_str + "\r\n";
			
			        summary_text_info += sh + "Путь к архиву (бэкап первичн. архива): ";
			        if (f_path_backup != "")		
                        summary_text_info += (f_path_backup + "\\" +  file_name_short);
			        else
                        summary_text_info += "<<на настоящ. момент - в бэкап не выгружался>>";
			        summary_text_info += "\r\n";
			        if (view_style == E1459DocViewStyle.DOC_VIEW_STYLE_1459_OUT_ARCH)
			        {
				        summary_text_info += sh + "Путь к архиву (бэкап конечного архива): ";
				        // The final archive backup path is stored complete and is printed as is,
				        // without joining the file name.
				        if (f_path_backup_svk != "")		
                            summary_text_info += (f_path_backup_svk);
				        else
					        summary_text_info += ("<<на настоящ. момент - в бэкап не выгружался>>");
				        summary_text_info += "\r\n";
			        }
			
			        summary_text_info +=  (sh + "Путь на локальный кэш сервера: ");
			        if (f_path_cache != "")
                        summary_text_info += (f_path_cache);
			        else
				        summary_text_info += ("<<не найдено>>");
			        summary_text_info += "\r\n";

                    summary_text_info += sh + "RCollector$ID: " + id.ToString();
	            }
	        }

	        return;
        }

        // Функции генерации выходных по отображению данных
        protected int get_img_for_tree()
        {
            // Picks a tree image index by document type; -1 means no image. Incoming documents use
            // 2 for bit 0x10, 1 for 0x20 and 0 otherwise, with 0x10 tested first.
            if (doc_type == EDoc1459InternalType.DOC_TYPE_1459_IN_DOC)
            {
                // Доки 
                if ((doc_proc_status & 0x010) > 0)
                    return 2;
                if ((doc_proc_status & 0x020) > 0)
                    return 1;
                return 0;
            }

            if ((doc_type == EDoc1459InternalType.DOC_TYPE_1459_KVIT_FE)||(doc_type == EDoc1459InternalType.DOC_TYPE_1459_KVIT_FE_SF))
                return 3;
            
            // CB notices show image 4 when bit 0x800 is set and 3 otherwise, the same image as
            // receipts.
            if ((doc_type == EDoc1459InternalType.DOC_TYPE_1459_UV_CB_TRAN)||(doc_type == EDoc1459InternalType.DOC_TYPE_1459_UV_CB_TRAN_SF))
            {
                if ((doc_proc_status & 0x0800) > 0)
                    return 4;
                return 3;
            }


            // Списки файлов
            if (doc_type == EDoc1459InternalType.DOC_TYPE_1459_TRANSP_FILE_FROM_KO)
                return 5;
            if (doc_type == EDoc1459InternalType.DOC_TYPE_1459_TRANSP_FILE_TO_KO)
                return 5;

            if (doc_type == EDoc1459InternalType.DOC_TYPE_1459_IN_ARJ_LIST)
                return 0;

            return -1;
        }

        /// <summary>
        /// Picks the list image index; -1 means no image. A `doc_type` value of 0 returns 14 before
        /// any kind check runs.
        /// </summary>
        protected int get_img_idx()
        {
            if (is_space_elem)
                return -1;

            // документы
            if ((int)doc_type == 0)
                return 14;
            
            // For documents, the acceptance bit selects the range: 0x10 gives 5 to 7 and 0x20
            // gives 2 to 4. Inside each range, 0x400 beats 0x800. For example, 0x10|0x800 returns
            // 6 and 0x20|0x400 returns 4.
            if (is_doc_item()) 
            {
                if ((doc_proc_status & 0x010) > 0)
                {
                    // принят
                    if ((doc_proc_status & 0x0400) > 0)
                        return 7;
                    else
                        if ((doc_proc_status & 0x0800) > 0)
                            return 6;

                    return 5;
                }

                if ((doc_proc_status & 0x020) > 0)
                {
                    // НЕ принят
                     if ((doc_proc_status & 0x0400) > 0)
                        return 4;
                    else
                        if ((doc_proc_status & 0x0800) > 0)
                            return 3;

                    return 2;
                }

                return 1; // нет инф. о квитировании
            }

            // FTS archives need both a matching state and a matching bit. State 2 with 0x40 gives
            // 12, and state 8 with 0x80 gives 10. These are the only bits the reader constructor
            // kept for such rows.
            if (is_fts_tran_item())
            {
                if ((doc_state == 2)&&((doc_proc_status & 0x40) > 0))
                    return 12;
                if ((doc_state == 8)&&((doc_proc_status & 0x80) > 0))
                    return 10;

                return 8;
            }


            // доп отображение по обработке ЦБ
            if ((doc_proc_status & 0x0400) > 0)
                    return 10;
            else
                if ((doc_proc_status & 0x0800) > 0)
                    return 9;

            return 8;
        }

        // Основные зрительные внешние (по цвету и статусам) атрибуты
        protected override Color get_item_back_color()
        {
            // Bit 0x01 suppresses all highlighting. Otherwise 0x800, or any of 0x02, 0x04 and 0x08
            // (mask 0x0E), gives a warning tint that is darker for archive rows than for
            // documents.
            if (is_space_elem)
                return Color.Empty;

            if ((doc_proc_status & 0x01) > 0)
                return Color.Empty;

            if (((doc_proc_status & 0x0800) > 0)||((doc_proc_status & 0x0E) > 0))
            {
                if (is_doc_item())
                    return Color.FromArgb(255, 230, 210);
                else
                    return Color.FromArgb(235, 210, 190);
            }

            // Archive rows get a grey band only when the base class's minimized filter state is
            // off.
            if ((!is_doc_item()) && (!filter_is_minimized_state))
                return Color.FromArgb(240, 240, 240);

            return Color.Empty;
        }

        /// <summary>
        /// Bit 0x01 greys the text, whatever the row kind, including placeholder rows.
        /// </summary>
        protected override Color get_item_fore_color()
        {
            if ((doc_proc_status & 0x01) > 0)
                return Color.Gray;

            return Color.Empty;
        }

        // Внешние функции для получения данных
        public TreeNode create_node_item(TreeNode[] childer)
        {
            int res_img_idx = get_img_for_tree();

            TreeNode res_node = null;
            if (res_img_idx == -1)
            {
                if (childer == null)
                    res_node = new TreeNode(file_name_short);
                else
                    res_node = new TreeNode(file_name_short, childer);
            }
            else
            {
                if (childer == null)
                    res_node = new TreeNode(file_name_short, res_img_idx, res_img_idx);
                else
                    res_node = new TreeNode(file_name_short, res_img_idx, res_img_idx, childer);                                
            }

            res_node.Tag = this;

            return res_node;
        }

        /// <summary>
        /// Every column key looked up below must exist in `columns`. A missing key gives null, and
        /// reading `is_on` on it throws. Columns that are switched off keep their "" entry.
        /// </summary>
        protected override ListViewItem create_lv_item(SortedList columns)
        {
            // Просто возварщает List Item - с соответствием col_pos и текст. содержимым
            ListViewItem res_item = null;
            string[] res_st = new string [RCMFilterBase.get_max_col_number()];
	        for (int i = 0; i < RCMFilterBase.get_max_col_number(); i++) res_st[i] = "";

	        // обработка внутренних эл-тов 
	        if (is_space_elem)
	        {
		        for (int i = 0; i < RCMFilterBase.get_max_col_number(); i++) res_st[i] = "...";
		        res_item = new ListViewItem(res_st);
		        return(res_item); 
	        }
                        
            string strr = "";

	        // The two date columns are filled for documents, and for archive rows only in the
	        // minimized incoming view; otherwise they stay blank.
	        if (((RCColumn)columns["Дата загрузки"]).is_on)
	        {
                if (is_doc_item() || (filter_is_minimized_state && (get_view_style == E1459DocViewStyle.DOC_VIEW_STYLE_1459_IN_ARCH)))
                {
                    res_st[((RCColumn)columns["Дата загрузки"]).col_pos] = base_utils.date_time_to_string_ai(dt_create);
                }
                else
                    res_st[((RCColumn)columns["Дата загрузки"]).col_pos] = "";
		
	        }
	
	        if (((RCColumn)columns["Дата обработки"]).is_on)
	        {
                if (is_doc_item() || (filter_is_minimized_state && (get_view_style == E1459DocViewStyle.DOC_VIEW_STYLE_1459_IN_ARCH)))
                {
                    res_st[((RCColumn)columns["Дата обработки"]).col_pos] = base_utils.date_time_to_string_ai(dt_proc_date);
                }
                else
                    res_st[((RCColumn)columns["Дата обработки"]).col_pos] = "";
	        }

	        strr = "";
	        if (((RCColumn)columns["Имя файла"]).is_on)
	        {
                // For archives with a known file count, the count is appended to the name. A
                // partial real count marks the name, for example 7 of 10 gives "name* [7 из 10]";
                // otherwise the total alone gives "name  [10]".
                int tr_count = get_tr_f_count();
                if ((tr_count > 0.0) && !is_doc_item())
		        {
                    strr += (file_name_short);
                    if ((_rt_real_f_count > 0)&&(_rt_real_f_count < tr_count))
                        strr += "* [" + _rt_real_f_count.ToString() + " из " + tr_count.ToString() + "]";
			        else
				        strr += ("  [" + tr_count.ToString() + "]");
		        }
                else if ((get_view_style == E1459DocViewStyle.DOC_VIEW_STYLE_1459_OUT_ARCH) && is_doc_item())
		        {
			        // Приписанный кв файл
			        if (file_name_short_ko_kvit != "")
				        strr += ("    " + file_name_short_ko_kvit);  // на 4 пробела, для того, чтобы совпадало
                    else if (file_name_short != "")
                        strr += ("  =>" + file_name_short + "*");  // на 4 пробела, для того, чтобы совпадало
			        else
				        strr += ("    <DELETED>"); 
		        }
		        else
			        strr += ("    " + file_name_short); // на 4 пробела, для того, чтобы совпадало
		
		        res_st[((RCColumn)columns["Имя файла"]).col_pos] = strr;
	        }

	        
	        strr = "";
	        if (((RCColumn)columns["Дата док."]).is_on)
	        {
                res_st[((RCColumn)columns["Дата док."]).col_pos] = base_utils.date_time_to_string_ai(dt_doc_date);
	        }

	        if (((RCColumn)columns["Наим. организации"]).is_on)
	        {
                // Minimized archive rows with a full set of range values show a range instead of
                // an organisation. For example, _g0=_g1=5, _n0=1 and _n1=20 give " 2005: 0000001
                // >> 0000020"; unequal g values repeat the "20" prefix on both ends.
                if ((_g0 > -1)&&(_g1 > -1)&&(_n0 > -1)&&(_n1 > -1)&&(filter_is_minimized_state))
                {
                    if (_g0 == _g1)
                        res_st[((RCColumn)columns["Наим. организации"]).col_pos] = " 20" + _g0.ToString("D2") + ": " + _n0.ToString("D7") + " >> " + _n1.ToString("D7");
                    else
                        res_st[((RCColumn)columns["Наим. организации"]).col_pos] = " 20" + _g0.ToString("D2") + ": " + _n0.ToString("D7") + " >> 20" + _g1.ToString("D2") + ": " + _n1.ToString("D7");
                }
                else
                    res_st[((RCColumn)columns["Наим. организации"]).col_pos] = org_name;
	        }
            

	        strr = "";
	        if (((RCColumn)columns["Статус обработки"]).is_on)
	        {
                res_st[((RCColumn)columns["Статус обработки"]).col_pos]  = get_disp_proc_status();
	        }
	
	        if (((RCColumn)columns["Архивн.файл ФТС"]).is_on)
	        {
                // Only documents show their linked archive names, with the extension stripped.
                if (is_doc_item())
                {
                    strr = tr_fts_fname;
                    if (strr != "")
                        strr = Path.GetFileNameWithoutExtension(strr);
                }
                else
                    strr = "";

		        res_st[((RCColumn)columns["Архивн.файл ФТС"]).col_pos] = strr;
	        }
	

	        strr = "";
	        if (((RCColumn)columns["Архивн.файл КО"]).is_on)
	        {
                if (is_doc_item())
                {
                    strr = tr_kesdt_fname;
                    if (strr != "")
                        strr = Path.GetFileNameWithoutExtension(strr);
                }
                else
                    strr = "";

		        res_st[((RCColumn)columns["Архивн.файл КО"]).col_pos] = strr;
	        }
	

	        strr = "";
            // Only documents fill the CB status column, and they use the "ЦБ: " prefixed form.
            if (((RCColumn)columns["Статус ЦБ"]).is_on)
            {
                if (is_doc_item())
                    res_st[((RCColumn)columns["Статус ЦБ"]).col_pos] = get_disp_proc_status_cb() ;
            }

	        if (((RCColumn)columns["Замечания"]).is_on)
	        {
                res_st[((RCColumn)columns["Замечания"]).col_pos] = out_check_status_short;
	        }

	        // Items without an image (index -1) are created through the constructor that takes no
	        // image index.
	        int cur_idx = get_img_idx();
            if (cur_idx >= 0)
                res_item = new ListViewItem(res_st, cur_idx);
            else
                res_item = new ListViewItem(res_st);

	        return(res_item); 
        }

        /// <summary>
        /// Non-zero only for document rows whose `emsg_root_id` column was non-null.
        /// </summary>
        public long get_root_doc_id
        {
            get{ return(fk_doc_root_id); } 
        }

        public string get_short_f_name
        {
            get{ return(file_name_short); } 
        }

        /// <summary>
        /// Holds the placeholder text until `cache_info` sets it for receipt and CB-notice types.
        /// </summary>
        public string body_content
        {
            get{ return (inf_body_content); }
        }

        public EDocIOType get_doc_io_type
        {
            get{ return (doc_io_type); }
        }

        public E1459DocViewStyle get_view_style
        {
            get{ return (view_style); }
        }

        public uint get_doc_proc_status
        {
            get{ return (doc_proc_status); }
        }


        /// <summary>
        /// Zero until `cache_info` has read an archive row, or from the copy constructor.
        /// </summary>
        public int get_tran_kesdt_gen_count
        {
            get{ return (kesdt_gen_count); }
        }
    }
}
