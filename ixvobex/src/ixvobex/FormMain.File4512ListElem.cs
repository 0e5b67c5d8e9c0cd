/*
 * Models one row of a document list backed by PostgreSQL, covering either a single document file
 * or a transport archive that groups files. The reader constructor fills the summary fields from a
 * query row. cache_info then runs extra queries to fill the detail fields that get_full_info
 * prints. create_lv_item and create_node_item render the same object as a list row or a tree node.
 * Icons and colours come from bits of doc_proc_status. A parameterless instance is a placeholder
 * row that skips caching and renders as dots.
 */
using System;
using System.Collections;
using System.Drawing;
using System.Windows.Forms;
using Npgsql;
using lkcb_workflow;

namespace ixvobex
{
    /// <summary>
    /// Each field below is filled by the reader constructor, by cache_info, or by the copy
    /// constructor; nothing else in this class writes them after construction.
    /// </summary>
    public class R4512ListElem : RMessageListElemBase
    {
        /// <summary>
        /// True when the row stands for a transport archive rather than a single file. In the
        /// reader constructor it also replaces id with tr_file_id.
        /// </summary>
        protected bool is_transp_item;

        /// <summary>
        /// Only the parameterless constructor sets this. Such rows return early from cache_info and
        /// get_full_info, get no icon and show "..." in every column.
        /// </summary>
        protected bool is_space_elem;

        /// <summary>
        /// Stays -1 for transport rows. For other rows it is the root id when the file is a sub
        /// file, otherwise the row's own id.
        /// </summary>
        protected long head_doc_id = -1;

        /// <summary>
        /// -1 means the file belongs to no archive; get_img_idx then picks the single-file icons 0
        /// or 1.
        /// </summary>
        protected long tr_file_id = -1;

        /// <summary>
        /// Name of the EPVV container. Filled only by cache_info, and printed by get_full_info when
        /// not empty.
        /// </summary>
        protected string epvv_tr_name_short = "";
        protected string tr_file_name_short = "";

        /// <summary>
        /// For transport rows this is replaced by the archive's short name. The last extension of
        /// this name decides is_sig_file.
        /// </summary>
        protected string file_name_short = "";

        /// <summary>
        /// MinValue is the "not set" marker; create_lv_item leaves the upload column empty while it
        /// holds.
        /// </summary>
        protected System.DateTime dt_create = System.DateTime.MinValue;

        protected System.DateTime dt_doc_date = System.DateTime.MinValue;

        /// <summary>
        /// doc_req_unk is read from str_doc_req and doc_req from str_doc_req_act, for non-transport
        /// rows only.
        /// </summary>
        protected string doc_req_unk = "";
        protected string doc_req = "";

        /// <summary>
        /// Number of files in the archive, as stored. create_lv_item compares it with the base
        /// class's _rt_real_f_count to flag a partly listed archive.
        /// </summary>
        protected int tr_f_count = 0;

        protected int _err_group_id = 0;

        /// <summary>
        /// Transport rows derive this from the io type; other rows cast it straight from
        /// doc_internal_type. Several branches below also test its zero value, in addition to named
        /// members.
        /// </summary>
        protected EDoc4512InternalType doc_general_type;

        protected int doc_out_type = 0;

        protected EDocIOType doc_io_type;

        /// <summary>
        /// Bit mask read from doc_proc_status. Bit 1 is tested first everywhere and makes the row
        /// read as "being formed". For transport rows only bits 12 to 23 are kept.
        /// </summary>
        protected uint doc_proc_status = 0;

        protected string doc_proc_status_txt = "";

        protected string out_check_status_short = "";

        /// <summary>
        /// Root document id from ems_root_id, or 0 when absent; head_doc_id copies it for sub
        /// files.
        /// </summary>
        protected long fk_doc_root_id = 0;

        protected bool is_sub_file = false;

        /// <summary>
        /// Receipt times stay MinValue when the column is null. The CB time can also come from
        /// kvit_time in cache_info for archives.
        /// </summary>
        protected System.DateTime evt_time_cb = System.DateTime.MinValue;

        protected System.DateTime evt_time_fns = System.DateTime.MinValue;

        protected System.DateTime evt_time_fts = System.DateTime.MinValue;

        /// <summary>
        /// Filled from str_proc_status only for the notice and receipt document types, and printed
        /// by get_full_info for non-transport rows.
        /// </summary>
        protected string own_proc_status = "";

        /// <summary>
        /// Placeholder text that cache_info replaces with str_proc_status_long for types other than
        /// OUT_DOC, OUT_UKEP and the zero type, and only when that text is not empty.
        /// </summary>
        protected string inf_body_content = "<<ДАННЫЕ НЕ ЗАГРУЖЕНЫ>>";

        /// <summary>
        /// Left at 0 for transport rows, so get_full_info prints no size for them.
        /// </summary>
        protected int f_size = 0;

        /// <summary>
        /// Values 1 and 8 make get_full_info show the pre-send check status instead of the
        /// processing status. Value 1 also selects the error folder path and the Cornsilk
        /// background.
        /// </summary>
        protected uint doc_state = 0;


        // по вызову меню... инф. для формирования полной инф. о файле.

        protected string out_check_status_long = "";

        /// <summary>
        /// Set from doc_type values 1 to 4 for transport rows only; any other value keeps the zero
        /// default.
        /// </summary>
        protected ETran4512Type doc_tran_type = 0;

        /// <summary>
        /// Filled only by cache_info, so the "Тип:" line in get_full_info is empty until cache_info
        /// has run.
        /// </summary>
        protected string doc_req_full = "";

        /// <summary>
        /// The error and actual folder paths get a trailing backslash when cached; dir_path_backup
        /// is stored as read.
        /// </summary>
        protected string dir_path_err_backup = "";

        protected string dir_path_backup = "";

        protected string dir_path_actual = "";

        protected string doc_proc_status_txt_long = "";


        /// <summary>
        /// Value 2 makes get_full_info open with the test-portal banner. The value is also passed
        /// to str_flow_name to label the send mode.
        /// </summary>
        public uint epvv_send_mode = 0;


        /// <summary>
        /// Set when the file name's last extension is ".SIG" in any case. Such rows hide the date,
        /// requisite and status columns and are drawn light grey.
        /// </summary>
        private bool is_sig_file = false;

        //--------------------------------------------------------

        public R4512ListElem(R4512ListElem other) : base(other)
        {
            // без инф.содержимого.

            is_transp_item = other.is_transp_item;
            // The base constructor copies the inherited state. Each field this class declares is
            // then copied, including the cached detail fields, so a copy needs no second
            // cache_info call.
            is_space_elem = other.is_space_elem;

            tr_file_id = other.tr_file_id;
            epvv_tr_name_short = other.epvv_tr_name_short;
            tr_file_name_short = other.tr_file_name_short;

            file_name_short = other.file_name_short;
            tr_f_count = other.tr_f_count;

            doc_general_type = other.doc_general_type;
            doc_io_type = other.doc_io_type;
            dt_create = other.dt_create;
            dt_doc_date = other.dt_doc_date;

            doc_req_unk = other.doc_req_unk;

            doc_req = other.doc_req;

            head_doc_id = other.head_doc_id;

            doc_proc_status = other.doc_proc_status;
            doc_proc_status_txt = other.doc_proc_status_txt;
            out_check_status_short = other.out_check_status_short;

            fk_doc_root_id = other.fk_doc_root_id;

            is_sub_file = other.is_sub_file;

            evt_time_cb = other.evt_time_cb;
            evt_time_fns = other.evt_time_fns;
            evt_time_fts = other.evt_time_fts;

            own_proc_status = other.own_proc_status;

            inf_body_content = other.inf_body_content;

            doc_state = other.doc_state;

            out_check_status_long = other.out_check_status_long; ;

            doc_tran_type = other.doc_tran_type;

            doc_req_full = other.doc_req_full;

            dir_path_err_backup = other.dir_path_err_backup;
            dir_path_backup = other.dir_path_backup;
            dir_path_actual = other.dir_path_actual;

            doc_out_type = other.doc_out_type;

            f_size = other.f_size;

            epvv_send_mode = other.epvv_send_mode;

            is_sig_file = other.is_sig_file;

            doc_proc_status_txt_long = other.doc_proc_status_txt_long;

            _err_group_id = other._err_group_id;

            inf_body_content = other.inf_body_content;
        }

        /// <summary>
        /// Placeholder constructor: only is_space_elem is set, and every other field keeps its
        /// initializer.
        /// </summary>
        public R4512ListElem()
        {
            is_space_elem = true;
        }

        /// <summary>
        /// Builds the summary from the current reader row. It expects the columns named below, with
        /// casts that match their database types (int, short, bool, timestamp). A transport row is
        /// read from a different query shape, so the f_size, doc_date, dt_create, evt_time_fns/fts,
        /// ems_root_id and is_sub_file columns are read only when _is_tran_file is false.
        /// </summary>
        public R4512ListElem(NpgsqlDataReader reader, bool _is_tran_file = false)
        {
            is_transp_item = _is_tran_file;

            id = (int)reader["file_id"];

            // The column is read as int and reinterpreted as unsigned, so the bit tests below work
            // on the raw bits.
            doc_state = (uint)(int)reader["doc_internal_state"];

            if (reader["_4512_tr_file_id"] != DBNull.Value)
            { tr_file_id = (int)reader["_4512_tr_file_id"]; }
            // A transport row is keyed by its archive id, so id is overwritten after tr_file_id is
            // read. If the archive id is null, id becomes -1.
            if (_is_tran_file)
            {
                id = tr_file_id;
            }

            // For transport rows this name is overwritten with the archive's name just below, when
            // that column is not null.
            file_name_short = reader["f_short_name"] as string;
            
            if (reader["tr_short_name"] != DBNull.Value)
            {
                tr_file_name_short = reader["tr_short_name"] as string;
                if (_is_tran_file)
                {
                    file_name_short = tr_file_name_short;
                }
            }

            tr_f_count = (short)reader["tr_f_count"];

            // Only io_type 1 means incoming; 0 and any other value are treated as outgoing.
            if ((short)reader["io_type"] == 1)
            {
                doc_io_type = EDocIOType.DOC_IN;
            }
            else
            {
                doc_io_type = EDocIOType.DOC_OUT; 
            }

            if (!_is_tran_file)
            {
                f_size = (int)reader["f_size"];
            }

            if (reader["epvv_send_mode"] != DBNull.Value)
            {
                epvv_send_mode = (uint)(int)reader["epvv_send_mode"];
            }

            // ---------------------------

            if (_is_tran_file)
            {
                // The io enum's zero value maps to the "from KO" archive type, and any other value
                // to "to KO".
                if ((int)doc_io_type == 0)
                {
                    doc_general_type = EDoc4512InternalType.DOC_TYPE_4512_TRANSP_FILE_FROM_KO;
                }
                else
                { 
                    doc_general_type = EDoc4512InternalType.DOC_TYPE_4512_TRANSP_FILE_TO_KO; 
                }

                if (reader["doc_type"] != DBNull.Value)
                {
                    int _ttype = (int)reader["doc_type"];

                    // doc_type maps 1 to PSEI, 2 to PSKR, 3 to DCEI and 4 to DCKR. Other values
                    // leave doc_tran_type unchanged.
                    if (_ttype == 1)
                        doc_tran_type = ETran4512Type.TRAN_TYPE_4512_PSEI;

                    if (_ttype == 2)
                        doc_tran_type = ETran4512Type.TRAN_TYPE_4512_PSKR;

                    if (_ttype == 3) 
                        doc_tran_type = ETran4512Type.TRAN_TYPE_4512_DCEI;

                    if (_ttype == 4) 
                        doc_tran_type = ETran4512Type.TRAN_TYPE_4512_DCKR;
                }
            }
            else
            {
                if (reader["err_group_id"] != DBNull.Value)
                {
                    _err_group_id = (int)reader["err_group_id"];
                }

                // A non-transport row takes its type from doc_internal_type, and its doc_type is
                // kept as a plain int rather than mapped to a transport kind.
                doc_general_type = (EDoc4512InternalType)(int)reader["doc_internal_type"];

                if (reader["doc_type"] != DBNull.Value)
                {
                    doc_out_type = (int)reader["doc_type"];
                }
            }

            // ---------------------------

            if (_is_tran_file)
            {
                // Archives have no stored requisites, so the requisite column shows the archive
                // type's name.
                doc_req = Doc4512DbFactory.EDoc4512InternalTypeToStr(doc_general_type);
            }
            else
            {
                if (reader["str_doc_req"] != DBNull.Value)
                { doc_req_unk = reader["str_doc_req"] as string; }

                if (reader["str_doc_req_act"] != DBNull.Value)
                { doc_req = reader["str_doc_req_act"] as string; }
            }

            doc_proc_status = (uint)(int)reader["doc_proc_status"];
            if (_is_tran_file)
            {
                // The mask 16773120 equals 0xFFF000 and keeps bits 12 to 23. For example, a stored
                // 4097 (bits 0 and 12) becomes 4096, so an archive never looks "being formed"
                // through bit 1.
                doc_proc_status = (doc_proc_status & 16773120u);
            }

            // Short status text is built only for outgoing documents and archives from KO; other
            // types keep an empty doc_proc_status_txt.
            if ((doc_general_type == EDoc4512InternalType.DOC_TYPE_4512_OUT_DOC) ||
                (doc_general_type == EDoc4512InternalType.DOC_TYPE_4512_OUT_UKEP) ||
                (doc_general_type == EDoc4512InternalType.DOC_TYPE_4512_TRANSP_FILE_FROM_KO))
            {
                doc_proc_status_txt = Doc4512DbFactory.get_proc_status_st(doc_proc_status, false);
            }


            // The same str_proc_status column feeds two different fields, depending on the
            // document type.
            string s_status = "";
            if (reader["str_proc_status"] != DBNull.Value)
            { s_status = reader["str_proc_status"] as string; }
            if ((doc_general_type == EDoc4512InternalType.DOC_TYPE_4512_UV_CB_TRAN) ||
                (doc_general_type == EDoc4512InternalType.DOC_TYPE_4512_UV_FNS_TRAN) ||
                (doc_general_type == EDoc4512InternalType.DOC_TYPE_4512_UV_FTS_TRAN) ||
                (doc_general_type == EDoc4512InternalType.DOC_TYPE_4512_KVIT_FNS_FE) ||
                (doc_general_type == EDoc4512InternalType.DOC_TYPE_4512_KVIT_FNS_N) ||
                (doc_general_type == EDoc4512InternalType.DOC_TYPE_4512_KVIT_FTS_FE))
            {
                own_proc_status = s_status;
            }
            // The zero type is grouped with the outgoing types here and in cache_info; its check
            // status is stored upper-cased.
            if ((doc_general_type == EDoc4512InternalType.DOC_TYPE_4512_OUT_DOC) ||
                (doc_general_type == EDoc4512InternalType.DOC_TYPE_4512_OUT_UKEP) ||
                ((int)doc_general_type == 0))
            {
                out_check_status_short = s_status.ToUpper();
            }
            
            if (!_is_tran_file)
            {
                dt_doc_date = (System.DateTime)reader["doc_date"];

                dt_create = (System.DateTime)reader["dt_create"];
            }
            else
            {
                // Archives have no doc_date column, so the date is derived from the archive's file
                // name by the factory.
                dt_doc_date = Doc4512DbFactory.read_tran_file_date_by_name(file_name_short);
            }

            if (!_is_tran_file)
            {
                if (reader["evt_time_fns"] != DBNull.Value)
                {
                    evt_time_fns = (System.DateTime)reader["evt_time_fns"];
                }
                if (reader["evt_time_fts"] != DBNull.Value)
                {
                    evt_time_fts = (System.DateTime)reader["evt_time_fts"];
                }

                if (reader["ems_root_id"] != DBNull.Value)
                {
                    fk_doc_root_id = (int)reader["ems_root_id"];
                }

                is_sub_file = (bool)reader["is_sub_file"];

                // Sub files point to their root document, and a head file points to itself, so
                // both resolve to the same head id.
                if (is_sub_file)
                { head_doc_id = fk_doc_root_id; }
                else
                { head_doc_id = id; }
            }

            // Read for both row kinds, so transport queries must also supply evt_time_cb.
            if (reader["evt_time_cb"] != DBNull.Value)
            {
                evt_time_cb = (System.DateTime)reader["evt_time_cb"];
            }


            // ---------------
            int j = file_name_short.Length;
            // Scans backwards to the last dot only. "a.b.sig" sets is_sig_file, "a.sig.xml" stops
            // at ".xml" and leaves it false, and a name without a dot never matches.
            while ((--j) >= 0)
            {
                if (file_name_short[j] == '.')
                {
                    // есть расширение
                    if (file_name_short.Substring(j).ToUpper() == ".SIG")
                    {
                        is_sig_file = true;
                        break;
                    }
                    break;
                }
            }
            return;
        }


        /// <summary>
        /// Полное заполнение элемента информации.
        /// </summary>
        /// <param name="db_conn"></param>
        public void cache_info(PsDb db_conn)
        {
            // Does nothing without a connection or for a placeholder row. It can be called again
            // and each call re-reads and overwrites the cached fields.
            if (db_conn == null) return;

            if (this.is_space_elem) return;

            NpgsqlDataReader reader = null;

            // For an archive, id already holds the archive id, so one query on the archive table
            // supplies all detail fields.
            if (this.is_transp_item)
            {
                // Тр. файл

                db_conn.do_exec_query("SELECT * FROM s_4512_tr_files WHERE tr_file_id = " + id.ToString(), out reader, true, true);

                // Only the first returned row is used; when no row matches, the summary values
                // from the constructor stay.
                if (reader.Read())
                {
                    dt_doc_date = (System.DateTime)reader["otch_date"];
                    dt_create = (System.DateTime)reader["crea_time"];
                    if (reader["kvit_time"] != DBNull.Value)
                    {
                        evt_time_cb = (System.DateTime)reader["kvit_time"];
                    }
                    if (reader["f_path_backup"] != DBNull.Value)
                    {
                        dir_path_backup = reader["f_path_backup"] as string;
                    }
                    if (reader["epvv_tr_file_name"] != DBNull.Value)
                    {
                        epvv_tr_name_short = (reader["epvv_tr_file_name"] as string);
                    }
                }

                reader.Close();

                // Recomputed on every call from the transport kind, whether or not the query
                // returned a row.
                doc_req_full = Doc4512DbFactory.ETran4512TypeToStr(doc_tran_type);
            }
            else
            {
                // если тр.файл имеет ид, то отображаемо его имя
                db_conn.do_exec_query("SELECT epvv_tr_file_name FROM s_4512_tr_files WHERE  tr_file_id = " + this.tr_file_id.ToString(), out reader, true, true);
                if (reader.Read())
                {
                    if (reader["epvv_tr_file_name"] != DBNull.Value)
                    {
                        epvv_tr_name_short = (reader["epvv_tr_file_name"] as string);
                    }
                }
                reader.Close();

                // Loads the file's own row for the long status text and its folder paths.
                db_conn.do_exec_query("SELECT * FROM s_4512_files WHERE file_id = " + this.id.ToString(), out reader, true, true);

                if (reader.Read())
                {
                    if (reader["str_proc_status_long"] != DBNull.Value)
                    {
                        // For outgoing and zero-type rows the long text is a check status and is
                        // shown upper-cased. For other types it becomes the body content, but an
                        // empty string keeps the placeholder.
                        if ((doc_general_type == EDoc4512InternalType.DOC_TYPE_4512_OUT_DOC) ||
                            (doc_general_type == EDoc4512InternalType.DOC_TYPE_4512_OUT_UKEP) ||
                            ((int)doc_general_type == 0))
                        {
                            out_check_status_long = (reader["str_proc_status_long"] as string);
                            out_check_status_long = out_check_status_long.ToUpper();
                        }
                        else
                        {
                            string s = reader["str_proc_status_long"] as string;
                            if (s != "") inf_body_content = s;
                        }
                    }


                    // Incoming documents show the factory's full type name. Others reuse the short
                    // requisites read by the constructor.
                    doc_req_full = doc_req;
                    if (doc_io_type == EDocIOType.DOC_IN)
                    {
                        doc_req_full = Doc4512DbFactory.EDoc4512InternalTypeToStrFull(doc_general_type);
                    }

                    // A trailing backslash is added to the actual and error folder paths so a file
                    // name can be appended directly; the backup path is stored without one.
                    if (reader["f_path"] != DBNull.Value)
                    {
                        dir_path_actual = (reader["f_path"] as string);
                        dir_path_actual += "\\";
                    }

                    if (reader["f_path_input_error"] != DBNull.Value)
                    {
                        dir_path_err_backup = (reader["f_path_input_error"] as string);
                        dir_path_err_backup += "\\";
                    }

                    if (reader["f_path_backup"] != DBNull.Value)
                    {
                        dir_path_backup = (reader["f_path_backup"] as string);
                    }
                }

                reader.Close();

                // Built even when no file row was found, from the status bits read by the
                // constructor.
                doc_proc_status_txt_long = Doc4512DbFactory.get_proc_status_st(doc_proc_status, true);
            }
            return;
        }

        // индекс элемента в дереве.
        protected int get_img_for_tree()
        {
            // Returns the tree image index. Archives get 0, outgoing and zero-type documents 1,
            // signed outgoing 4, and incoming 2 or 3. Any other combination gives -1, which
            // create_node_item treats as "no image".
            if ((this.doc_general_type == EDoc4512InternalType.DOC_TYPE_4512_TRANSP_FILE_FROM_KO) ||
                (this.doc_general_type == EDoc4512InternalType.DOC_TYPE_4512_TRANSP_FILE_TO_KO))
            { return 0; }

            if ((doc_general_type == EDoc4512InternalType.DOC_TYPE_4512_OUT_DOC) ||
                ((int)doc_general_type == 0))
            { return 1; }

            if (this.doc_general_type == EDoc4512InternalType.DOC_TYPE_4512_OUT_UKEP)
            { return 4; }

            if (doc_io_type == EDocIOType.DOC_IN)
            {
                // The mask 57504 covers bits 5, 7, 13, 14 and 15. For example, an incoming file
                // with status 32 gets image 3, and with status 64 it gets 2.
                if ((this.doc_proc_status & 57504u) > 0)
                {
                    return 3;
                }

                return 2;
            }

            return -1;
        }

        /// <summary>
        /// индекс элемента в ListView.
        /// </summary>
        /// <returns></returns>
        protected int get_img_idx()
        {
            // Returns the list image index. Checks run in a fixed order, and the first match wins.
            if (is_space_elem) {
                return -1;
            }

            // The zero type gets image 14 before any other test, including the transport check.
            if ((int)doc_general_type == 0)
            { return 14; }

            // For archives, bit 4096 chooses between two icon pairs. With it, any of 8192, 16384
            // or 32768 gives 6, otherwise 5. Without it, the same bits give 7, and none gives 2.
            // Example: 4096 + 8192 gives 6, and 8192 alone gives 7.
            if (is_transp_item)
            {
                // транспортный

                // отлож. старт норм.
                if ((doc_proc_status & 4096u) > 0)
                {
                    // репрос.
                    if (((doc_proc_status & 16384u) > 0) ||
                        ((doc_proc_status & 32768u) > 0) ||
                        ((doc_proc_status & 8192u) > 0))
                    { return 6; }

                    // не выгружен
                    return 5;
                }

                // репрос.
                if (((doc_proc_status & 8192u) > 0) ||
                    ((doc_proc_status & 32768u) > 0) ||
                    ((doc_proc_status & 16384u) > 0))
                { return 7; }

                // обработан норм.
                return 2;
            }

            // A file with no archive id is shown as single: signed outgoing gets 1, everything
            // else 0, whatever its status bits.
            if (tr_file_id == -1)
            {
                // одиночный

                if (doc_general_type == EDoc4512InternalType.DOC_TYPE_4512_OUT_UKEP)
                {
                    return 1;
                }

                // не обработан
                return 0;
            }


            // Signed outgoing files in an archive use icons 9, 13, 11 and 4. Other files in an
            // archive use the parallel set 8, 12, 10 and 3.
            if (doc_general_type == EDoc4512InternalType.DOC_TYPE_4512_OUT_UKEP)
            {
                // подписаный одиноч. УКЭП

                // репрос.
                if ((doc_proc_status & 57504u) > 0)
                { return 9; }

                // обратить вн-е если квитан. из ФТС в репрос. статусе и из ЦБ о получ. через Факел.
                if (((doc_proc_status & 16u) > 0) &&
                    ((doc_proc_status & 256u) > 0))
                { return 13; }

                // обратить вн-е если квитан. из ЦБ о получ. через Факел.
                if (((doc_proc_status & 16u) > 0) ||
                    ((doc_proc_status & 64u) > 0))
                { return 11; }

                // норм.
                return 4;
            }

            // Same order as the signed branch. For example, status 272 (16 + 256) gives 12, status
            // 64 gives 10, and status 0 gives 3.
            if ((doc_proc_status & 57504u) > 0)
            { return 8; }

            // обратить вн-е если квитан. из ФТС в репрос. доставке и из ЦБ о получ. через Факел.
            if (((doc_proc_status & 16u) > 0) &&
                ((doc_proc_status & 256u) > 0))
            { return 12; }

            // обратить вн-е если квитан. из ЦБ о получ. через Факел или ФТС в тран. доставке.
            if (((doc_proc_status & 16u) > 0) ||
                ((doc_proc_status & 64u) > 0))
            { return 10; }

            // норм.
            return 3;
        }

        /// <summary>
        /// Returns the name up to the first dot, upper-cased. For example, "abc.xml.sig" gives
        /// "ABC". A name starting with a dot, or one with no dot, is returned whole in upper case.
        /// </summary>
        public string get_head_elem_fname()
        {
            if (file_name_short.IndexOf('.') > 0)
            {
                return file_name_short.Substring(0, file_name_short.IndexOf('.')).ToUpper();
            }
            return file_name_short.ToUpper();
        }

        /// <summary>
        /// Отображение инф. о файле на панели MainForm.
        /// </summary>
        /// <returns></returns>
        public string get_full_info()
        {
            // Builds the multi-line text for the main form's info panel. It depends on fields
            // filled only by cache_info (type text, folder paths, long statuses), so cache_info
            // should run first.
            string cont = "";

            string pre_ident = "  ";

            if (is_space_elem) { return ""; }

            if (epvv_send_mode == 2u)
            {
                cont += (pre_ident + "******************** ТЕСТОВЫЙ ПОРТАЛ ЕПВВ *********************\r\n");
            }


            // This return replaces the whole text, so any test-portal banner already added is
            // dropped for rows still being formed.
            if ((doc_proc_status & 1u) > 0)
            {
                if (is_transp_item)
                {
                    return "<<Архив находится в стадии формирования...>>";
                }
                return "<<Документ находится в стадии формирования...>>";
            }

            cont += (pre_ident + "Тип: " + doc_req_full);

            cont += ("\r\n" + pre_ident + "Режим отправки: " + lkcb_workflow.EDocRFoivWorkFlowType.str_flow_name(epvv_send_mode));

            if (is_transp_item)
            {
                cont += ("\r\n" + pre_ident + "Дата формирования архива (фактическая): " + base_utils.date_time_to_string_ai(dt_create));
                cont += ("\r\n" + pre_ident + "Дата транспортного архива: " + base_utils.date_time_to_string_ai(dt_doc_date));
            }
            else
            {
                // The UK line appears only for outgoing documents with non-empty requisites. Other
                // non-archive types get a date label built from the factory's short type name.
                if ((doc_general_type == EDoc4512InternalType.DOC_TYPE_4512_OUT_DOC) || (doc_general_type == EDoc4512InternalType.DOC_TYPE_4512_OUT_UKEP))
                {
                    if (doc_req_unk != "")
                    {
                        cont += ("\r\n" + pre_ident + "УК: " + doc_req_unk);
                    }
                }
                cont += ("\r\n" + pre_ident + "Дата загрузки в систему: " + base_utils.date_time_to_string_ai(dt_create));

                if ((doc_general_type == EDoc4512InternalType.DOC_TYPE_4512_OUT_DOC) || (doc_general_type == EDoc4512InternalType.DOC_TYPE_4512_OUT_UKEP))
                {
                    if (doc_general_type == EDoc4512InternalType.DOC_TYPE_4512_OUT_UKEP)
                    {
                        cont += ("\r\n" + pre_ident + "Дата документа (для подписи): " + base_utils.date_time_to_string_ai(dt_doc_date));
                    }
                    else
                    {
                        cont += ("\r\n" + pre_ident + "Дата документа: " + base_utils.date_time_to_string_ai(dt_doc_date));
                    }
                }
                else
                {
                    cont += ("\r\n" + pre_ident + "Дата/время формирования " + Doc4512DbFactory.EDoc4512InternalTypeToStrVeryShortRp(doc_general_type) + ": " + base_utils.date_time_to_string_ai(dt_doc_date));
                }
            }


            // For outgoing documents and archives from KO, doc_state 1 or 8 shows the pre-send
            // check result, where an empty value means a positive check. Any other state shows the
            // long processing text when cached, else the short text, else a "no receipts" note.
            if ((doc_general_type == EDoc4512InternalType.DOC_TYPE_4512_OUT_DOC) ||
                (doc_general_type == EDoc4512InternalType.DOC_TYPE_4512_OUT_UKEP) ||
                (doc_general_type == EDoc4512InternalType.DOC_TYPE_4512_TRANSP_FILE_FROM_KO))
            {
                if ((doc_state == 1u) ||
                    (doc_state == 8u))
                {
                    cont += ("\r\n" + pre_ident + "Статус контроля перед отправкой: ");
                    if (out_check_status_long == "")
                    {
                        cont += ("положительный (без статуса)");
                    }
                    else
                    {
                        cont += (out_check_status_long);
                    }
                }
                else
                {
                    string s_info = doc_proc_status_txt;
                    if (doc_proc_status_txt_long != "")
                    { s_info = doc_proc_status_txt_long; }


                    cont += ("\r\n" + pre_ident + "Статус обработки (от ЦБ, ФОИВ и т.д.): ");
                    if (s_info == "")
                    {
                        cont += ("<<Квитанций не поступало>>");
                    }
                    else
                    {
                        cont += (s_info);
                    }
                }
            }
            else if ((int)doc_general_type == 0)
            {
                if ((doc_state == 1u) ||
                   (doc_state == 8u))
                {
                    cont += ("\r\n" + pre_ident + "Статус контроля перед отправкой: ");
                    if (out_check_status_long == "")
                    {
                        cont += ("положительный (без статуса)");
                    }
                    else
                    {
                        cont += (out_check_status_long);
                    }
                }
            }

            if ((own_proc_status != "") && (!is_transp_item))
            {
                cont += ("\r\n" + pre_ident + "Результаты обработки (по содержимому): ");
                cont += own_proc_status; cont += "\r\n";
            }

            if (f_size > 0)
            {
                cont += ("\r\n" + pre_ident + "Размер (байт): " + f_size.ToString());
            }

            if ((is_transp_item) && (tr_f_count > 0))
            {
                cont += ("\r\n" + pre_ident + "Количество файлов в архиве: " + tr_f_count.ToString());
            }

            // Folder lines are printed for non-incoming rows only. State 1 with a known error
            // folder shows that folder; otherwise the backup path, or a note that no backup exists
            // yet.
            if (doc_io_type != EDocIOType.DOC_IN)
            {
                if ((dir_path_err_backup != "") && (doc_state == 1u))
                {
                    cont += ("\r\n" + pre_ident + "Файл выложен в папку: " + dir_path_err_backup);
                }
                else
                {
                    cont += ("\r\n" + pre_ident + "Путь к файлу (бэкап): ");
                    if (dir_path_backup != "")
                    {
                        cont += (dir_path_backup);
                    }
                    else
                    {
                        cont += ("<<на настоящ. момент - в бэкап не выгружался>>");
                    }
                }
            }

            if ((is_transp_item == false) && (tr_file_name_short != ""))
            {
                cont += ("\r\n" + pre_ident + "Файл трансп.архива: " + tr_file_name_short);
            }

            if (epvv_tr_name_short != "")
            {
                cont += ("\r\n" + pre_ident + "Файл контейнера ЕПВВ: " + epvv_tr_name_short);
            }
            // Archives print tr_file_id and files print id. For archives the two are equal after
            // the reader constructor.
            cont += ("\r\n" + pre_ident + "RCollector$ID: ");
            if (is_transp_item) { cont += (tr_file_id.ToString()); }
            else { cont += (id.ToString()); }

            return cont;
        }

        /// <summary>
        /// childer may be null, which creates a leaf. An image index of -1 uses the constructors
        /// without image arguments, so the tree's defaults apply.
        /// </summary>
        public TreeNode create_node_item(TreeNode[] childer)
        {
            int idx = get_img_for_tree();

            TreeNode node;

            if (idx == -1)
            {
                if (childer == null)
                { node = new TreeNode(this.file_name_short); }
                else
                { node = new TreeNode(this.file_name_short, childer); }
            }
            else if (childer == null)
            {
                node = new TreeNode(this.file_name_short, idx, idx);
            }
            else
            {
                node = new TreeNode(this.file_name_short, idx, idx, childer);
            }

            // The node carries this element so tree handlers can get the row back from the node.
            node.Tag = this;

            return node;
        }

        /// <summary>
        /// The columns list must hold an RCColumn under each header name used below. is_on decides
        /// whether a column is filled, and col_pos says where its text goes in the item's array.
        /// </summary>
        protected override ListViewItem create_lv_item(SortedList columns)
        {
            ListViewItem item = null;

            // The array is sized to the filter's maximum column count, so col_pos values must stay
            // below it. Unused positions stay empty strings.
            string[] lvitems = new string[RCMFilterBase.get_max_col_number()];

            // всегда нул.
            for (int j = 0; j < RCMFilterBase.get_max_col_number(); j++)
            { lvitems[j] = ""; }

            // Placeholder rows fill every column with "..." and get no image.
            if (this.is_space_elem)
            {
                for (int j = 0; j < RCMFilterBase.get_max_col_number(); j++)
                { lvitems[j] = "..."; }

                item = new ListViewItem(lvitems);

                return item;
            }

            // загр.
            string scont = "";
            if ((columns["Дата загрузки файла"] as RCColumn).is_on)
            {
                scont = "";
                if (dt_create != System.DateTime.MinValue)
                {
                    scont += dt_create.ToString("dd.MM.yyyy HH:mm");
                }
                lvitems[(columns["Дата загрузки файла"] as RCColumn).col_pos] = scont;
            }
            // Файл
            scont = "";
            if ((columns["Имя файла"] as RCColumn).is_on)
            {
                // Archives with a known count get "[n]". When the base class's _rt_real_f_count is
                // between 1 and the stored count, they get "* [k из n]" instead; for example 4 of
                // 10 shows "name* [4 из 10]". Every other row gets four leading spaces, which
                // offsets it from archives that carry a count.
                if ((tr_f_count > 0) && (is_transp_item))
                {
                    scont += (file_name_short);
                    if ((_rt_real_f_count > 0) && (_rt_real_f_count < tr_f_count))
                    {
                        scont += ("* [" + _rt_real_f_count.ToString() + " из " + tr_f_count.ToString() + "]");
                    }
                    else
                    {
                        scont += ("  [" + tr_f_count.ToString() + "]");
                    }
                }
                else
                {
                    scont += ("    " + file_name_short);
                }
                lvitems[(columns["Имя файла"] as RCColumn).col_pos] = scont;
            }
            // Дата док.
            scont = "";
            // Signature files leave the date, requisite and UK columns empty; the remarks column
            // below is filled regardless.
            if (!is_sig_file)
            {
                if ((columns["Дата док."] as RCColumn).is_on)
                {
                    lvitems[(columns["Дата док."] as RCColumn).col_pos] = base_utils.date_time_to_string_ai(dt_doc_date);
                }
                // реквизиты
                if ((columns["Реквизиты"] as RCColumn).is_on)
                {
                    lvitems[(columns["Реквизиты"] as RCColumn).col_pos] = doc_req;
                }
                // УК
                if ((columns["УК"] as RCColumn).is_on)
                {
                    lvitems[(columns["УК"] as RCColumn).col_pos] = doc_req_unk;
                }
            }
            // Корр.
            if ((columns["Замечания"] as RCColumn).is_on)
            {
                lvitems[(columns["Замечания"] as RCColumn).col_pos] =
                    out_check_status_short;
            }
            if (!is_sig_file)
            {
                // статус
                if ((columns["Результат обработки"] as RCColumn).is_on)
                {
                    lvitems[(columns["Результат обработки"] as RCColumn).col_pos] = doc_proc_status_txt;
                }
                // цб
                if ((columns["Получен ЦБ"] as RCColumn).is_on)
                {
                    lvitems[(columns["Получен ЦБ"] as RCColumn).col_pos] =
                        base_utils.date_time_to_string_ai(evt_time_cb);
                }

                // фнс
                if ((columns["Получен ФНС"] as RCColumn).is_on)
                {
                    lvitems[(columns["Получен ФНС"] as RCColumn).col_pos] =
                        base_utils.date_time_to_string_ai(evt_time_fns);
                }

                // фтс
                if ((columns["Получен ФТС"] as RCColumn).is_on)
                {
                    lvitems[(columns["Получен ФТС"] as RCColumn).col_pos] =
                        base_utils.date_time_to_string_ai(evt_time_fts);
                }
            }

            // A negative index builds the item without an image.
            int idx = get_img_idx();

            if (idx >= 0)
            {
                item = new ListViewItem(lvitems, idx);
            }
            else
            {
                item = new ListViewItem(lvitems);
            }

            return item;
        }

        protected override Color get_item_back_color()
        {
            // Rows still being formed get no background, even when retry bits are set, because
            // this test comes first.
            if ((doc_proc_status & 1u) > 0)
            { return Color.Empty; }

            // репрос.
            if ((doc_proc_status & (8192u | 32768u | 16384u | 
                                    128u | 32u | 2u)) > 0)
            {
                if (is_transp_item) return Color.FromArgb(235, 210, 190);

                return Color.FromArgb(255, 230, 210);
            }

            // Archive rows get a light grey background unless the base filter is in its minimized
            // state.
            if (is_transp_item && (!this.filter_is_minimized_state))
            {
                return Color.FromArgb(240, 240, 240);
            }

            // State 1 combined with bit 4 gives the Cornsilk background; all other rows keep the
            // default.
            if ((this.doc_state == 1u) && ((doc_proc_status & 4u) > 0))
            { return Color.Cornsilk; }

            return Color.Empty;
        }

        protected override Color get_item_fore_color()
        {
            // Grey text for rows being formed takes precedence over the light grey used for
            // signature files.
            if ((this.doc_proc_status & 1u) > 0)
            { return Color.Gray; }


            if (is_sig_file)
            { return Color.LightGray; }
            return Color.Empty;
        }

        /// <summary>
        /// The result depends only on the type being OUT_UKEP, not on the is_sig_file flag set from
        /// the extension.
        /// </summary>
        public bool get_is_sig_file()
        { return (this.doc_general_type == EDoc4512InternalType.DOC_TYPE_4512_OUT_UKEP); }

        public override bool get_is_space_element()
        {
            return this.is_space_elem;
        }

        /// <summary>
        /// Archive rows are the ones the base list treats as min/max elements.
        /// </summary>
        public override bool get_is_min_max_element()
        {
            return this.is_transp_item;
        }

        /// <summary>
        /// Returns the placeholder text until cache_info has stored a non-empty long status for a
        /// non-outgoing type.
        /// </summary>
        public string body_content
        {
            get { return this.inf_body_content; }
        }

        public bool get_is_sub_file
        {
            get { return this.is_sub_file; }
        }

        public string get_short_f_name
        {
            get { return this.file_name_short; }
        }

        /// <summary>
        /// 0 when ems_root_id was null or the row is an archive.
        /// </summary>
        public long get_root_doc_id
        {
            get { return this.fk_doc_root_id; }
        }

        public long get_head_doc_id
        {
            get { return this.head_doc_id; }
        }

        public EDocIOType get_doc_io_type
        {
            get { return this.doc_io_type; }
        }

        /// <summary>
        /// 0 when err_group_id was null or the row is an archive.
        /// </summary>
        public int get_err_group_id
        {

            get { return this._err_group_id; }
        }

        public bool get_is_space_elem
        {
            get { return this.is_space_elem; }
        }

        public bool get_is_tran_elem
        {
            get { return this.is_transp_item; }
        }

        /// <summary>
        /// Raw doc_type value for non-transport rows, and 0 for archives, which store their kind in
        /// get_out_tran_type instead.
        /// </summary>
        public int get_out_doc_type
        {
            get { return this.doc_out_type; }
        }
        public ETran4512Type get_out_tran_type
        {
            get { return this.doc_tran_type; }
        }
        /// <summary>
        /// For archives this holds only bits 12 to 23 of the stored value.
        /// </summary>
        public uint get_doc_proc_status
        {
            get { return doc_proc_status; }
        }

        public DateTime get_dt_create
        {
            get { return this.dt_create; }
        }
        /// <summary>
        /// For archives this comes from the archive name at construction, and is replaced by
        /// otch_date once cache_info finds the archive row.
        /// </summary>
        public DateTime get_dt_doc
        {
            get { return this.dt_doc_date; }
        }

    }
}
