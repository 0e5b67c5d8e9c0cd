/*
 * Static helpers validate incoming and outgoing 5930 file names, find an ES's attachment from its
 * XML, and create per-message unpack folders. Instance helpers choose the flow-specific receive
 * folders, advance state counters, and read or write bodies and receipt paths in s_5930_files_ext.
 * The name check decides which unpacked file ProcessIncomingEsDoc treats as the ES, and the
 * attachment lookup tells it which file must accompany it.
 */
using RcTranCore;
using ICSharpCode.SharpZipLib.Zip;
using lkcb_workflow;
using Npgsql;
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;

namespace ixvobex
{
    public partial class Doc5930DbFactory : DocP5DbFactoryBase
    {
        /// <summary>
        /// Only .XML files whose prefix-stripped name maps to C106 or C206 are opened. Their first
        /// root element, with or without the edo: prefix, must carry DocFileName. Errors are logged
        /// and yield empty, as do other types. With rc_p5_msg_id 0 the result is DocFileName in the
        /// ES folder. Otherwise the id is padded to eight digits, so id 42 and a.pdf give
        /// _rc_p5_msg_in_00000042_a.pdf.
        /// </summary>
        public static string get_attachment_full_f_path(string xml_es_doc_path, long rc_p5_msg_id, out string short_att_f_name)
        {
            short_att_f_name = "";
            if (System.IO.Path.GetExtension(xml_es_doc_path).ToUpper() != ".XML") return "";
            try
            {
                long dummy = 0;
                EDoc5930InternalType int_f_type = lkcb_workflow.ActiveKoReq.StrToDocInternalType(DocP5DbFactoryBase.get_short_file_name_wop5_pref(xml_es_doc_path, out dummy));
                switch (int_f_type)
                {
                    case EDoc5930InternalType.DOC_TYPE_5930_C106:
                    case EDoc5930InternalType.DOC_TYPE_5930_C206:
                        XmlDocument doc = new XmlDocument();
                        doc.Load(xml_es_doc_path);
                        string t_name = ActiveKoReq.DocIntTypeToTagName(int_f_type);
                        // The namespaced tag is tried first, and the plain tag only when it finds
                        // nothing.
                        XmlNodeList elems = doc.GetElementsByTagName("edo:" + t_name);
                        if (elems.Count == 0)
                        {
                            elems = doc.GetElementsByTagName(t_name);
                        }
                        XmlNode root_c208 = null;
                        if (elems.Count > 0)
                        {
                            root_c208 = elems[0];
                            if (root_c208.Attributes["DocFileName"] != null) short_att_f_name = root_c208.Attributes["DocFileName"].Value.Trim();
                            else throw new SystemException("Не могу найти аттр. DocFileName");
                        }
                        else
                        {
                            throw new SystemException("Не могу найти корневой элемент - " + t_name);
                        }
                        break;
                }
            }
            catch (Exception ex)
            {
                new REvent(ex).log();
            }
            if (short_att_f_name != "")
            {
                if (rc_p5_msg_id == 0)
                {
                    return System.IO.Path.Combine(System.IO.Path.GetDirectoryName(xml_es_doc_path), short_att_f_name);
                }
                string modif_att_f_name = "_rc_p5_msg_in_" + rc_p5_msg_id.ToString("D8") + "_" + short_att_f_name;
                return System.IO.Path.Combine(System.IO.Path.GetDirectoryName(xml_es_doc_path), modif_att_f_name);
            }
            return "";
        }
        /// <summary>
        /// Applies the same upper-cased, 29-character length rule as is_es_fname_valid_5930, but
        /// accepts only the C206 and C106 prefixes and does no digit check.
        /// </summary>
        public static bool is_es_fname_is_att_form(string full_f_path)
        {
            string f_name_wo_ext = System.IO.Path.GetFileNameWithoutExtension(full_f_path).ToUpper();
            if (f_name_wo_ext.Length != 29) return false;
            if (f_name_wo_ext.StartsWith(ActiveKoReq.DocIntTypeToTagName(EDoc5930InternalType.DOC_TYPE_5930_C206))) return true;
            if (f_name_wo_ext.StartsWith(ActiveKoReq.DocIntTypeToTagName(EDoc5930InternalType.DOC_TYPE_5930_C106))) return true;
            return false;
        }
        /// <summary>
        /// Accepts an .XML name of exactly 29 characters, compared in upper case, that starts with
        /// a tag name allowed for the direction. Outgoing allows C100 to C111 without C108, plus
        /// C199; incoming allows C200 to C211 plus C299. Every character from index 4 on must then
        /// be a digit. Any other direction leaves the list empty, so the check fails.
        /// </summary>
        public static bool is_es_fname_valid_5930(string full_f_path, EDocIOType direction)
        {
            if (System.IO.Path.GetExtension(full_f_path).ToUpper() != ".XML") return false;
            string f_name_wo_ext = System.IO.Path.GetFileNameWithoutExtension(full_f_path).ToUpper();
            if (f_name_wo_ext.Length != 29) return false;
            List<string> goodPrefixes = new List<string>();
            if (direction == EDocIOType.DOC_OUT)
            {
                goodPrefixes.Add(ActiveKoReq.DocIntTypeToTagName(EDoc5930InternalType.DOC_TYPE_5930_C100));
                goodPrefixes.Add(ActiveKoReq.DocIntTypeToTagName(EDoc5930InternalType.DOC_TYPE_5930_C101));
                goodPrefixes.Add(ActiveKoReq.DocIntTypeToTagName(EDoc5930InternalType.DOC_TYPE_5930_C102));
                goodPrefixes.Add(ActiveKoReq.DocIntTypeToTagName(EDoc5930InternalType.DOC_TYPE_5930_C103));
                goodPrefixes.Add(ActiveKoReq.DocIntTypeToTagName(EDoc5930InternalType.DOC_TYPE_5930_C104));
                goodPrefixes.Add(ActiveKoReq.DocIntTypeToTagName(EDoc5930InternalType.DOC_TYPE_5930_C105));
                goodPrefixes.Add(ActiveKoReq.DocIntTypeToTagName(EDoc5930InternalType.DOC_TYPE_5930_C106));
                goodPrefixes.Add(ActiveKoReq.DocIntTypeToTagName(EDoc5930InternalType.DOC_TYPE_5930_C107));
                goodPrefixes.Add(ActiveKoReq.DocIntTypeToTagName(EDoc5930InternalType.DOC_TYPE_5930_C109));
                goodPrefixes.Add(ActiveKoReq.DocIntTypeToTagName(EDoc5930InternalType.DOC_TYPE_5930_C110));
                goodPrefixes.Add(ActiveKoReq.DocIntTypeToTagName(EDoc5930InternalType.DOC_TYPE_5930_C111));
                goodPrefixes.Add(ActiveKoReq.DocIntTypeToTagName(EDoc5930InternalType.DOC_TYPE_5930_C199));
            }
            if (direction == EDocIOType.DOC_IN)
            {
                goodPrefixes.Add(ActiveKoReq.DocIntTypeToTagName(EDoc5930InternalType.DOC_TYPE_5930_C200));
                goodPrefixes.Add(ActiveKoReq.DocIntTypeToTagName(EDoc5930InternalType.DOC_TYPE_5930_C201));
                goodPrefixes.Add(ActiveKoReq.DocIntTypeToTagName(EDoc5930InternalType.DOC_TYPE_5930_C202));
                goodPrefixes.Add(ActiveKoReq.DocIntTypeToTagName(EDoc5930InternalType.DOC_TYPE_5930_C203));
                goodPrefixes.Add(ActiveKoReq.DocIntTypeToTagName(EDoc5930InternalType.DOC_TYPE_5930_C204));
                goodPrefixes.Add(ActiveKoReq.DocIntTypeToTagName(EDoc5930InternalType.DOC_TYPE_5930_C205));
                goodPrefixes.Add(ActiveKoReq.DocIntTypeToTagName(EDoc5930InternalType.DOC_TYPE_5930_C206));
                goodPrefixes.Add(ActiveKoReq.DocIntTypeToTagName(EDoc5930InternalType.DOC_TYPE_5930_C207));
                goodPrefixes.Add(ActiveKoReq.DocIntTypeToTagName(EDoc5930InternalType.DOC_TYPE_5930_C208));
                goodPrefixes.Add(ActiveKoReq.DocIntTypeToTagName(EDoc5930InternalType.DOC_TYPE_5930_C209));
                goodPrefixes.Add(ActiveKoReq.DocIntTypeToTagName(EDoc5930InternalType.DOC_TYPE_5930_C210));
                goodPrefixes.Add(ActiveKoReq.DocIntTypeToTagName(EDoc5930InternalType.DOC_TYPE_5930_C211));
                goodPrefixes.Add(ActiveKoReq.DocIntTypeToTagName(EDoc5930InternalType.DOC_TYPE_5930_C299));
            }
            bool bPrefFOund = false;
            for (int i = 0; i < goodPrefixes.Count; i++)
            {
                if (f_name_wo_ext.StartsWith(goodPrefixes[i]))
                {
                    bPrefFOund = true;
                    break;
                }
            }
            if (!bPrefFOund) return false;
            // The digit rule starts at index 4, whatever the length of the matched prefix.
            for (int i = 4; i < f_name_wo_ext.Length; i++)
            {
                if (!Char.IsDigit(f_name_wo_ext[i]))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Returns the test or production receive folder template from the shared static fields,
        /// chosen by this factory's flow flag.
        /// </summary>
        protected string get_dir_5930_in_init_path()
        {
            if (is_test_flow)
                return test_dir_5930_in_init_path;
            return dir_5930_in_init_path;
        }
        protected string get_dir_5930_in_rep_path()
        {
            if (is_test_flow)
                return test_dir_5930_in_rep_path;
            return dir_5930_in_rep_path;
        }
        /// <summary>
        /// Creates &lt;data dir&gt;\5930\in_tran\&lt;seconds timestamp&gt;_&lt;new GUID&gt;, so
        /// calls in the same second still get separate folders. It throws when a folder cannot be
        /// created. With clear_proc, in_tran subfolders are pruned through clear_subfolder_older
        /// with 20, and a pruning error only logs a warning.
        /// </summary>
        public static string init_in_tran_cahce_dir(string _prog_data_dir, bool clear_proc)
        {
            string my_uid = base_utils.create_file_guid();
            string cache_dir_parent = _prog_data_dir + @"\5930";
            string say_dt = DateTime.Now.ToString("yyyy_MM_dd_HH_mm_ss_");
            if (!System.IO.Directory.Exists(cache_dir_parent))
            {
                System.IO.Directory.CreateDirectory(cache_dir_parent);
                if (!System.IO.Directory.Exists(cache_dir_parent)) throw new SystemException(@"Не удалось инициализировать папку """ + cache_dir_parent + @"""");
            }
            string cache_dir = cache_dir_parent + @"\in_tran\" + say_dt + my_uid;
            System.IO.Directory.CreateDirectory(cache_dir);
            if (!System.IO.Directory.Exists(cache_dir)) throw new SystemException(@"Не удалось инициализировать папку """ + cache_dir + @"""");
            if (clear_proc)
            {
                string loc_err_msg = "";
                file_utils.clear_subfolder_older(cache_dir_parent + @"\in_tran\", 20, "", out loc_err_msg);
                if (loc_err_msg != "") new REvent(ELogLevel.UA_LOG_WARN, ELogType.UA_LOGT_SYSTEM, "Ошибка очистки временной папки для 5930", loc_err_msg).log();
            }
            return cache_dir;
        }

        /// <summary>
        /// DOC_IN advances the inbox sequence and any other value the outbox sequence. The returned
        /// value is discarded, so only the advance matters.
        /// </summary>
        public void incr_msg_state_counter(EDocIOType io_type)
        {
            if (io_type == EDocIOType.DOC_IN)
                this.db_conn.get_seq_and_incr("s_5930_inbox_state_seq");
            else
                this.db_conn.get_seq_and_incr("s_5930_outbox_state_seq");
        }
        /// <summary>
        /// Returns empty when no ext row exists or its body is null.
        /// </summary>
        public string get_file_body_by_5930_file_id(long file_id)
        {
            string rez = "";
            NpgsqlDataReader dr = null;
            db_conn.do_exec_query("SELECT body_long FROM s_5930_files_ext WHERE file_id = " + file_id.ToString() + "", out dr);
            if (dr.Read())
            {
                if (dr["body_long"] != System.DBNull.Value)
                {
                    rez = (string)dr["body_long"];
                }
            }
            dr.Close();
            return rez;
        }

        /// <summary>
        /// Creates or updates the s_5930_files_ext row for a receipt GUID. An existing row gets
        /// only the new backup path, while a new row gets an id from s_5930_file_id_seq, which is
        /// advanced even on update. With load_body, the file is read and stored as body_long, but
        /// an empty read keeps the old body. Any exception is logged and swallowed, so callers get
        /// no failure signal.
        /// </summary>
        public void add_receipt_file_guid_backup_path_and_body(string rcp_f_guid, string backup_path, string short_f_name, string server_long_path, bool load_body)
        {
            try
            {
                bool bRecordExists = false;
                long cnt_sel = db_conn.do_scalar_query("SELECT COUNT(*) FROM s_5930_files_ext WHERE rcpt_guid=" + sql_utils.StrVal(rcp_f_guid));
                if (cnt_sel > 0) bRecordExists = true;
                long fid = db_conn.get_seq_and_incr("s_5930_file_id_seq");
                if (bRecordExists)
                {
                    db_conn.do_command_query_par("UPDATE s_5930_files_ext SET rcpt_backup_path = :param01 WHERE rcpt_guid = :param02", new string[] { backup_path, rcp_f_guid });
                }
                else
                {
                    db_conn.do_command_query_par("INSERT INTO s_5930_files_ext( " +
                               "file_id, rcpt_guid, rcpt_backup_path) " +
                               "VALUES(" + fid.ToString() + ",:param01,:param02)", new string[] { rcp_f_guid, backup_path });
                }
                if (load_body)
                {
                    string char_es_file_body = "";
                    char_es_file_body = file_utils.read_xml_or_html_file_to_string(server_long_path);
                    if (char_es_file_body != "")
                    {
                        db_conn.do_command_query_par("UPDATE s_5930_files_ext SET body_long = :param01 WHERE rcpt_guid = :param02", new string[] { char_es_file_body, rcp_f_guid });
                    }
                }
            }
            catch (Exception ex)
            {
                new REvent(ex).log();
            }
        }

    }
}
