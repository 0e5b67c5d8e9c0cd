/*
 * Classifies incoming and outgoing 311 and 440 volume files by their names and, for receipts and
 * notices, by their XML content, then records them in the s_fns_files, s_fns_files_ext and
 * s_tr_files tables through the shared db_conn connection. read_file_specs fills an
 * FnsDocRequistes with type, tag, label, date, status and SMEV/ENS flags. It then resolves parent
 * and root ids: it rebuilds the related file's name, hashes it with _hash32 and searches the
 * tables by that hash, confirming the stored name. register_doc_file_db inserts the row and calls
 * process_doc, which ORs status flags into the parent, root or transport-linked rows;
 * get_proc_status_st_short and get_proc_status_st_long later turn those flags into labels. The
 * volume and io_type given to the base constructor choose the branch taken in most methods, so
 * read_file_specs must run before register_doc_file_db and before
 * analyze_for_doubles_and_kvit_warnings.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using Npgsql;
using System.IO;

namespace ixvobex
{
/// <summary>
/// Database-backed factory for one volume and direction. Every instance method reads or writes
/// through db_conn, and the naming rules and status propagation branch on the volume and io_type
/// handed to the base constructor.
/// </summary>
public class FnsDbFactory : FnsDbFactoryBase
    {
         /// <summary>
         /// Connection used by every instance method for queries and updates; it is assigned in the
         /// constructor and is neither opened nor closed by this class.
         /// </summary>
         protected PsDb db_conn;
        //------------------------------------------------
        static public DateTime get_date_from_BVS_BVD(string f_name_woe)
        {
          // BVS, BVD, BDS and BDD names carry their date at offset 37 of the name without
          // extension, the same offset read_file_specs uses for BNS, BOS and BNP names.
          return  get_date_from_yyyymmdd(f_name_woe,37);
        }
        //----------------------------------------------------------------------------
        public static string get_proc_status_st_short(uint proc_status, EDocIOType io_type, EFnsVolumeType volume,bool is_tr_elem)
        {
            // Builds a short comma-separated label from the bit flags in proc_status: first the
            // archive part, then receipt parts chosen by volume and direction. Example: an
            // outgoing 440 non-transport row with TK_PROC_STATUS_OK, TK_PROC_STATUS_SET_BY_FNS and
            // PB1_PROC_STATUS_OK gives "Арх.принят" from the first part, then ",PB1-принято" from
            // the 440 outgoing part.
            string res = "";

            // Transport elements are labelled by who set the archive flag. BAD is tested before
            // OK, so when both bits are present only the BAD label appears.
            if(is_tr_elem)
            {
                if((proc_status & CEFnsDocProcStatus.TK_PROC_STATUS_BAD) > 0)
                {
                    // For incoming 440 files a BAD flag is always shown as the PB1 rejection
                    // label, even if SET_BY_FNS is also set.
                    if(io_type == EDocIOType.DOC_IN && volume == EFnsVolumeType.FNS_VOLUME_440) res += "КО-ОШИБКА(PB1)";
                    else if((proc_status & CEFnsDocProcStatus.TK_PROC_STATUS_SET_BY_FNS) > 0)res += "ФНС-ОШИБКА";
                    else res += "ЦБ-ОШИБКА";
                }
                else if((proc_status & CEFnsDocProcStatus.TK_PROC_STATUS_OK) > 0)
                {
                    if ((proc_status & CEFnsDocProcStatus.TK_PROC_STATUS_SET_BY_FNS) > 0)res += "ФНС-Oк";
                    else res += "ЦБ-Ок";
                }
            }
            else
            {
                // Non-transport rows: a BAD flag set by FNS gives the archive-rejected label, a
                // BAD flag not set by FNS is shown only for incoming files, and outgoing ones add
                // nothing here.
                if ((proc_status & CEFnsDocProcStatus.TK_PROC_STATUS_BAD) > 0)
                {
                    if ((proc_status & CEFnsDocProcStatus.TK_PROC_STATUS_SET_BY_FNS) > 0)res += "ФНС-архив не принят";
                    else if (io_type == EDocIOType.DOC_IN) res += "ЦБ-ОШИБКА";
                }
                else if ((proc_status & CEFnsDocProcStatus.TK_PROC_STATUS_OK) > 0)
                {
                    if ((proc_status & CEFnsDocProcStatus.TK_PROC_STATUS_SET_BY_FNS) > 0)res += "Арх.принят";
                    else res += "ЦБ-Ок";
                }
            }
            // Every part below appends a comma only when res already holds text, so the label
            // never starts with a comma and stays empty when no flag matches.
            if(volume == EFnsVolumeType.FNS_VOLUME_440)
            {
                if(io_type == EDocIOType.DOC_IN)
                {
                    // ERROR, WARN and OK are mutually exclusive in the output: the first set bit
                    // in that order is the only one shown, even if the stored status has several.
                    if((proc_status & CEFnsDocProcStatus.FNS_PROC_STATUS_ERROR) > 0)
                    {
                        if(res != "")res += ",";
                        res += "ФНС-НЕ ПРИНЯТ";
                    }
                    else if((proc_status & CEFnsDocProcStatus.FNS_PROC_STATUS_WARN) > 0)
                    {
                        if(res != "")res += ",";
                        res += "ФНС-ПРИН.С ОШИБК";
                    }
                    else if((proc_status & CEFnsDocProcStatus.FNS_PROC_STATUS_OK) > 0)
                    {
                        if(res != "")res += ",";
                        res += "ФНС-принято";
                    }

                }
                else
                {
                    // Outgoing 440 rows show the PB1 result, ERROR taking precedence over OK.
                    if ((proc_status & CEFnsDocProcStatus.PB1_PROC_STATUS_ERROR) > 0)
                    {
                        if (res != "") res += ",";
                        res += "PB1-НЕ ПРИНЯТО";
                    }
                    else if ((proc_status & CEFnsDocProcStatus.PB1_PROC_STATUS_OK) > 0)
                    {
                        if (res != "") res += ",";
                        res += "PB1-принято";
                    }

                    // PB2 is tested separately from PB1, so both can appear together, for example
                    // "PB1-принято,PB2-НЕ ИСПОЛНЕНО".
                    if((proc_status & CEFnsDocProcStatus.PB2_PROC_STATUS_WARN ) > 0)
                    {
                        if(res != "")res += ",";
                        res += "PB2-НЕ ИСПОЛНЕНО";
                    }
                }

            }
            else if(volume == EFnsVolumeType.FNS_VOLUME_311 && io_type == EDocIOType.DOC_IN)
            {
                // For 311 only incoming files get FNS, PFR and FSS parts; outgoing 311 rows show
                // nothing beyond the archive part above.
                if((proc_status & CEFnsDocProcStatus.FNS_PROC_STATUS_ERROR) > 0)
                {
                    if(res != "")res += ",";
                    res += "ФНС-НЕ ПРИНЯТ";
                }
                else if((proc_status & CEFnsDocProcStatus.FNS_PROC_STATUS_WARN) > 0)
                {
                    if(res != "")res += ",";
                    res += "ФНС-ПРИН.С ОШИБК";
                }
                else if((proc_status & CEFnsDocProcStatus.FNS_PROC_STATUS_OK) > 0)
                {
                    if(res != "")res += ",";
                    res += "ФНС-принято";
                }

                // The PFR and FSS groups each add at most one entry, with the CORR bit taking
                // precedence over OK.
                if((proc_status & CEFnsDocProcStatus.PFR_PROC_STATUS_CORR) > 0)
                {
                    if(res != "")res += ",";
                    res += "ПФР-КОРРЕКТ";
                }
                else if((proc_status & CEFnsDocProcStatus.PFR_PROC_STATUS_OK) > 0)
                {
                    if(res != "")res += ",";
                    res += "ПФР-Ок";
                }

                if((proc_status & CEFnsDocProcStatus.FSS_PROC_STATUS_CORR) > 0)
                {
                    if(res != "")res += ",";
                    res += "СФР-ОШИБКИ";
                }
                else if((proc_status & CEFnsDocProcStatus.FSS_PROC_STATUS_OK) > 0)
                {
                    if(res != "")res += ",";
                    res += "СФР-Ок";
                }

            }

            // Returns "" when no known flag applies, for example proc_status 0.
            return res;
        }

        //----------------------------------------------------------------------------
        public void set_tr_send_time(long tr_id)
        {
            // An id of 0 means there is no transport row, so nothing is written.
            if (tr_id == 0) return;
            // Local time from DateTime.Now is formatted into the UPDATE text by sql_utils and
            // stored in crea_time_rex of the single s_tr_files row with that id.
            DateTime curr_t = DateTime.Now;
            db_conn.do_command_query("UPDATE s_tr_files SET crea_time_rex = " + sql_utils.DateTime_ToSqlDateTimeStr(curr_t, true) + " WHERE tr_file_id = " + tr_id.ToString(), true, true);
        }
        //--------------------------------------------------------
        public void save_client_id_zapr_id(long tr_id, string cl_id, string zapr_id,string mess_id,string out_cba_path, DateTime smev_q_time,bool clear_ssf = false)
        {
            // Writes SMEV identifiers to every s_fns_files row belonging to transport file tr_id.
            // An id of 0 means no transport row and returns without writing.
            if (tr_id == 0) return;
            // Client and request ids go in as :param01 and :param02. smev_send_res is reset to
            // NULL in the same statement, so a result kept from an earlier send is cleared when
            // new ids are stored.
            db_conn.do_command_query_par("UPDATE s_fns_files SET smev_client_id=:param01, smev_zapros_id=:param02, smev_send_res = NULL WHERE _tr_file_id="+ tr_id.ToString(),
                  new string[] { cl_id, zapr_id}, true, true);
            // Empty strings and DateTime.MinValue act as "not given" markers in this method: the
            // matching column keeps its current value.
            if (mess_id != "")
            {
                db_conn.do_command_query_par("UPDATE s_fns_files SET smev_message_id=:param01 WHERE _tr_file_id=" + tr_id.ToString(),
                   new string[] { mess_id }, true, true);
            }
            if (out_cba_path != "")
            {
                db_conn.do_command_query_par("UPDATE s_fns_files SET smev_tran_out_cba_path = :param01 WHERE _tr_file_id= " + tr_id.ToString(), 
                    new string[] { out_cba_path }, true, true);
            }
            if (smev_q_time != DateTime.MinValue)
            {
                // The queue date is written into the SQL text through
                // sql_utils.DateTime_ToSqlDateStr_auto rather than as a parameter.
                db_conn.do_command_query_par("UPDATE s_fns_files SET dt_q_smev = " + sql_utils.DateTime_ToSqlDateStr_auto(smev_q_time,true) + " WHERE _tr_file_id = " + tr_id.ToString(),
                    new string[] {out_cba_path}, true, true);
            }

            // clear_ssf resets smev_send_fault on the same rows; with the default false that
            // column is left as it is.
            if(clear_ssf)
            {
                db_conn.do_command_query("UPDATE s_fns_files SET smev_send_fault = false WHERE _tr_file_id = " + tr_id.ToString(), true, true);
            }
        }
        //----------------------------------------------------------------------------
        public static string get_proc_status_st_long(uint proc_status, EDocIOType io_type, EFnsVolumeType volume)
        {
            // Same flag walk as get_proc_status_st_short, but without is_tr_elem: the archive part
            // always uses the transport-element rules with longer wording, and the 311 FSS entries
            // read differently. Example: incoming 440 with TK_PROC_STATUS_BAD and
            // FNS_PROC_STATUS_OK gives "Архив не принят банком (PB1)" and then ",ФНС-принято".
            string res = "";

            // res is assigned here rather than appended because it is still empty at this point.
            if ((proc_status & CEFnsDocProcStatus.TK_PROC_STATUS_BAD) > 0)
            {

            
                if (io_type == EDocIOType.DOC_IN && volume == EFnsVolumeType.FNS_VOLUME_440) res = "Архив не принят банком (PB1)";
                else if ((proc_status & CEFnsDocProcStatus.TK_PROC_STATUS_SET_BY_FNS) > 0)res = "Архив не принят (ФНС)";
                else res = "Архив не принят (ЦБ)";
            }
            else if ((proc_status & CEFnsDocProcStatus.TK_PROC_STATUS_OK) > 0)
            {
                if ((proc_status & CEFnsDocProcStatus.TK_PROC_STATUS_SET_BY_FNS) > 0)res = "Архив принят (ФНС)";
                else res = "Архив принят (ЦБ)";
            }

            // The volume parts repeat the short form's rules line for line, so a flag added to one
            // of the two methods is not shown by the other unless it is added there too.
            if (volume == EFnsVolumeType.FNS_VOLUME_440)
            {
                if (io_type == EDocIOType.DOC_IN)
                {
                    if ((proc_status & CEFnsDocProcStatus.FNS_PROC_STATUS_ERROR) > 0)
                    {
                        if (res != "") res += ",";
                        res += "ФНС-НЕ ПРИНЯТ";
                    }
                    else if ((proc_status & CEFnsDocProcStatus.FNS_PROC_STATUS_WARN) > 0)
                    {
                        if (res != "") res += ",";
                        res += "ФНС-ПРИН.С ОШИБК";
                    }
                    else if ((proc_status & CEFnsDocProcStatus.FNS_PROC_STATUS_OK) > 0)
                    {
                        if (res != "") res += ",";
                        res += "ФНС-принято";
                    }

                }
                else
                {
                    // Outgoing 440 rows: PB1 ERROR takes precedence over PB1 OK, and PB2 is
                    // checked on its own below.
                    if ((proc_status & CEFnsDocProcStatus.PB1_PROC_STATUS_ERROR) > 0)
                    {
                        if (res != "") res += ",";
                        res += "PB1-НЕ ПРИНЯТО";
                    }
                    else if ((proc_status & CEFnsDocProcStatus.PB1_PROC_STATUS_OK) > 0)
                    {
                        if (res != "") res += ",";
                        res += "PB1-принято";
                    }

                    if ((proc_status & CEFnsDocProcStatus.PB2_PROC_STATUS_WARN) > 0)
                    {
                        if (res != "") res += ",";
                        res += "PB2-НЕ ИСПОЛНЕНО";
                    }
                }

            }
            else if (volume == EFnsVolumeType.FNS_VOLUME_311 && io_type == EDocIOType.DOC_IN)
            {
                // Incoming 311 rows: the first set bit among FNS ERROR, WARN and OK is shown, then
                // at most one PFR entry and one FSS entry.
                if ((proc_status & CEFnsDocProcStatus.FNS_PROC_STATUS_ERROR) > 0)
                {
                    if (res != "") res += ",";
                    res += "ФНС-НЕ ПРИНЯТ";
                }
                else if ((proc_status & CEFnsDocProcStatus.FNS_PROC_STATUS_WARN) > 0)
                {
                    if (res != "") res += ",";
                    res += "ФНС-ПРИН.С ОШИБК";
                }
                else if ((proc_status & CEFnsDocProcStatus.FNS_PROC_STATUS_OK) > 0)
                {
                    if (res != "") res += ",";
                    res += "ФНС-принято";
                }

                if ((proc_status & CEFnsDocProcStatus.PFR_PROC_STATUS_CORR) > 0)
                {
                    if (res != "") res += ",";
                    res += "ПФР-КОРРЕКТ";
                }
                else if ((proc_status & CEFnsDocProcStatus.PFR_PROC_STATUS_OK) > 0)
                {
                    if (res != "") res += ",";
                    res += "ПФР-Ок";
                }

                // This FSS pair is the only place where the wording differs from the short form.
                if ((proc_status & CEFnsDocProcStatus.FSS_PROC_STATUS_CORR) > 0)
                {
                    if (res != "") res += ",";
                    res += "СФР-Не принято";
                }
                else if ((proc_status & CEFnsDocProcStatus.FSS_PROC_STATUS_OK) > 0)
                {
                    if (res != "") res += ",";
                    res += "СФР-Принято без ошибок";
                }

            }

            return res;
        }
        //----------------------------------------------------------------------------
        public static void read_tran_file_reqs_by_name(out string doc_req, out DateTime doc_date, string short_fname, EFnsVolumeType volume)
        {
            // Derives a label and a date from a transport or archive file name alone, without
            // opening the file. The name is upper-cased first, so every prefix test ignores case.
            short_fname = short_fname.ToUpper();
            // Both outputs start as the dashes placeholder and DateTime.MinValue and keep those
            // values when no rule matches.
            doc_req = "--------";
            doc_date = DateTime.MinValue;
            if (volume == EFnsVolumeType.FNS_VOLUME_440)
            {
                // 440 archive names with a four-character prefix such as UBS_, UNS_ or BNK_ carry
                // the date as eight characters starting at index 9, parsed by
                // read_date_time_type4.
                if (short_fname.StartsWith("UBS_") || short_fname.StartsWith("UNS_") || short_fname.StartsWith("BNK_"))
                {
                    // Length above 17 covers Substring(9, 8), which needs at least 17 characters;
                    // shorter names fall through to the later rules.
                    if (short_fname.Length > 17)
                    {
                        doc_date = xml_utils.read_date_time_type4(short_fname.Substring(9, 8));
                        doc_req = "Архивн.файл";
                        return;
                    }
                }
                // FNS1_ and FNS2_ names have a five-character prefix, so the date moves to index
                // 10 and the length has to exceed 18.
                if (short_fname.StartsWith("FNS1_") || short_fname.StartsWith("FNS2_"))
                {
                    if (short_fname.Length > 18)
                    {
                        // The digit in the prefix picks the type-1 or type-2 label.
                        doc_date = xml_utils.read_date_time_type4(short_fname.Substring(10, 8));
                        if (short_fname.StartsWith("FNS1_")) doc_req = "6952 Тип-1";
                        else if (short_fname.StartsWith("FNS2_")) doc_req = "6952 Тип-2";
                        else doc_req = "Архивн.файл";
                        return;
                    }
                }
                // All other 440 names need at least 34 characters; shorter ones return with the
                // placeholders still set.
                if (short_fname.Length < 34) return;
                // The date is at index 20, and the third character (index 2) picks the archive
                // label. When it is neither N nor D the dashes stay while the date is still set.
                doc_date = xml_utils.read_date_time_type4(short_fname.Substring(20, 8));
                if (short_fname[2] == 'N' || short_fname[2] == 'n') doc_req = "Архивн.файл";
                else if (short_fname[2] == 'D' || short_fname[2] == 'd') doc_req = "Спец.Архивн.файл";
            }
            if (volume == EFnsVolumeType.FNS_VOLUME_311)
            {
                // For 311, SFRS, SFRW, NARW and NARS names of at least 21 characters carry the
                // date at index 8; the four-character prefix alone picks the label. Shorter names
                // fall through to the length rules below.
                if (short_fname.ToUpper().StartsWith("SFRS") ||
                    short_fname.ToUpper().StartsWith("SFRW") ||
                    short_fname.ToUpper().StartsWith("NARW") ||
                    short_fname.ToUpper().StartsWith("NARS"))
                {
                    if (short_fname.Length >= 21)
                    {
                        doc_date = xml_utils.read_date_time_type4(short_fname.Substring(8, 8));
                        if (short_fname.ToUpper().StartsWith("NARS")) doc_req = "Арх.файл КО(на ФНС)";
                        if (short_fname.ToUpper().StartsWith("NARW")) doc_req = "Арх.файл ФНС";
                        if (short_fname.ToUpper().StartsWith("SFRS")) doc_req = "Арх.файл КО(на СФР)";
                        if (short_fname.ToUpper().StartsWith("SFRW")) doc_req = "Арх.файл СФР";
                        return;
                    }
                }
                // Remaining 311 names are told apart by exact length. Names of 21 or 17 characters
                // take a six-character date at index 7, and names of 18 or 14 take it at index 6,
                // both read by read_date_time_type5. The first letter picks the label, and an
                // unknown letter keeps the dashes while the date is still read.
                if (short_fname.Length == 21 || short_fname.Length == 17)
                {
                    if (short_fname[0] == 'A') doc_req = "Трансп.файл банка 1-типа";
                    if (short_fname[0] == 'B') doc_req = "Трансп.файл банка 2-типа";
                    if (short_fname[0] == 'E') doc_req = "Трансп.файл банка(ЭСП-тип)";
                    if (short_fname[0] == 'O') doc_req = "Трансп.файл ФНС 1-типа";
                    if (short_fname[0] == 'N') doc_req = "Трансп.файл ФНС 2-типа";
                    if (short_fname[0] == 'U') doc_req = "Трансп.файл ФНС(ЭСП-тип)";
                    doc_date = xml_utils.read_date_time_type5(short_fname.Substring(7, 6));
                }
                else if (short_fname.Length == 18 || short_fname.Length == 14)
                {
                    if (short_fname[0] == 'C') doc_req = "Трансп.файл банка 3-типа";
                    if (short_fname[0] == 'D') doc_req = "Трансп.файл банка 4-типа";
                    if (short_fname[0] == 'P') doc_req = "Трансп.файл из ПФР";
                    if (short_fname[0] == 'S') doc_req = "Трансп.файл из СФР";
                    doc_date = xml_utils.read_date_time_type5(short_fname.Substring(6, 6));
                }
            }
        }
        public FnsDbFactory(PsDb _db_conn, EFnsVolumeType _vol_type, EDocIOType _io_type)
            :base(_vol_type,_io_type)
        {
            // Stores the shared connection; volume and direction go to the base constructor and
            // drive every branch below.
            db_conn = _db_conn;


        }

        //------------------------------
        protected string get_fns_parent_doc_name(string file_name)
        {
            // Rebuilds the name (upper case, no extension) of the file that this file answers, or
            // returns "" when no parent rule fits. get_fns_parent_doc_id and
            // get_fns_transp_parent_doc_id hash the result and search for it.
            file_name = Path.GetFileNameWithoutExtension(file_name).ToUpper();
            if (volume == EFnsVolumeType.FNS_VOLUME_311)
            {
                if (file_name.Length < 4) return "";
                // Four-, three- and two-character prefixes of the same name; the length check
                // above guarantees at least four characters.
                string pref_st = file_name.Substring(0, 4), pref_st_3 = file_name.Substring(0, 3), pref_st_2 = file_name.Substring(0, 2);
                // 311 notification names (UVAN, UVBN, UVEN, UVC, UVD) map to their transport file
                // through _str_substract with 2 and 0.
                if (pref_st == "UVAN" ||
                    pref_st == "UVBN" ||
                    pref_st == "UVEN" ||
                    pref_st_3 == "UVC" ||
                    pref_st_3 == "UVD") return _str_substract(file_name, 2, 0);
                // Names whose third character is C or D, such as the SBC, SFC, SED and SKD
                // documents typed in read_file_specs, have no parent.
                if (pref_st_3[2] == 'C' || pref_st_3[2] == 'D') return "";
                // Receipt names replace their third character to point at the document: SB and SF
                // receipts map to the C form, SE and SK to the D form. Example: "SBF..." becomes
                // "SBC...", and "SKE..." becomes "SKD...".
                if (pref_st_3[2] == 'F' ||
                    pref_st_3[2] == 'E' ||
                    pref_st_3[2] == 'K' ||
                    pref_st_3[2] == 'P' ||
                    pref_st_3[2] == 'N' ||
                    pref_st_3[2] == 'T' ||
                    pref_st_3[2] == 'R')
                {
                    if (pref_st_2 == "SB" || pref_st_2 == "SF")
                    {
                        file_name = file_name.Remove(2, 1);
                        file_name = file_name.Insert(2, "C");
                        return file_name;
                    }
                    if (pref_st_2 == "SE" || pref_st_2 == "SK")
                    {
                        file_name = file_name.Remove(2, 1);
                        file_name = file_name.Insert(2, "D");
                        return file_name;
                    }
                }
                // Any other 311 name, including a receipt letter under a two-letter prefix other
                // than SB, SF, SE or SK, has no parent.
                return "";
            }
            else if (volume == EFnsVolumeType.FNS_VOLUME_440)
            {
                // 440 names need at least three characters for the prefix test.
                if (file_name.Length < 3) return "";
                string pref_st = file_name.Substring(0, 3); string pref_st_2 = "";
                // pref_st_2 stays "" for names under six characters, so the KWTFCB and IZVTUB
                // tests cannot match them.
                if (file_name.Length >= 6) pref_st_2 = file_name.Substring(0, 6);
                string res_name = "";
                // BZ1, KWTFCB, IZVTUB, PB1 and PB2 names lose their own prefix through
                // _str_substract, with counts that differ per prefix.
                if (pref_st == "BZ1") res_name = _str_substract(file_name, 4, 9);
                else if (pref_st_2 == "KWTFCB") res_name = _str_substract(file_name, 7, 0);
                else if (pref_st_2 == "IZVTUB") res_name = _str_substract(file_name, 7, 0);
                else if (pref_st == "PB1") res_name = _str_substract(file_name, 4, 0);
                else if (pref_st == "PB2") res_name = _str_substract(file_name, 4, 5);
                else if (pref_st == "BNS" || pref_st == "BOS" || 
                        pref_st == "BVS" || pref_st == "BVD" || pref_st == "BNP" ||
                        pref_st == "BDS" || pref_st == "BDD")
                {
                    // The length above 36 guarantees that Substring(5, 31) fits (5 + 31 = 36);
                    // shorter BNS-family names give "".
                    if (file_name.Length > 36) res_name = file_name.Substring(5, 31);
                }

                return res_name;

            }
            // Any other volume value has no parent rule.
            return "";
        }
        //---------------------------------
        public string get_backup_arch_dir_by_tr_id(long tr_id)
        {
            // Returns the f_path stored for the transport row, or "" when tr_id is 0, the row does
            // not exist, or f_path is NULL.
            string res_path = "";
            if (tr_id == 0)return res_path;
            NpgsqlDataReader dr = null;
            db_conn.do_exec_query("SELECT * FROM s_tr_files WHERE tr_file_id = " + tr_id.ToString(), out dr, true, false);
            if (dr.Read())
            {
                if (dr["f_path"] != System.DBNull.Value)
                    res_path = dr["f_path"] as string;
            }
            // The reader is closed before returning, so it is not left open on the connection.
            dr.Close();

            return res_path;
        }
        //----------------------------------------
        public bool is_es_fname_smev_type(string short_f_name,  EDocIOType io_type, EFns440OptOutEsSorting? out_es_sorting)
        {
            // Decides from an incoming file name whether it belongs to the SMEV flow; outgoing
            // names always give false. The rules depend on out_es_sorting (SEL_403, 6952_ONLY, or
            // anything else including null). Some cases also ask the database through
            // check_parent_tran_file_is_smev whether the parent transport row is marked.
            if (io_type == EDocIOType.DOC_IN)
            {
                // == on a nullable enum is false for null, so a null mode skips both mode blocks
                // and reaches the generic checks at the end.
                if (out_es_sorting == EFns440OptOutEsSorting.FNS_OUT_SMEV_SEL_403)
                {
                    string pref_bz = "";

                    // Names of four characters or fewer leave pref_bz empty and skip the BZ1
                    // unwrap.
                    if (short_f_name.Length > 4)
                    {
                        pref_bz = short_f_name.Substring(0, 3).ToUpper();
                    }
                    // A BZ1 wrapper is removed by dropping the first four characters, so the inner
                    // name is what gets tested.
                    if (pref_bz == "BZ1")
                    {
                        short_f_name = short_f_name.Substring(4);
                    }

                    // Names longer than seven characters are decided by prefix alone here.
                    if (short_f_name.Length > 7)
                    {


                        // For BOS and BNP the two characters at index 5 pick the SMEV subtypes.
                        // Example: "BOS1_UP..." has "UP" at index 5 and returns true.
                        if (short_f_name.StartsWith("BOS") || short_f_name.StartsWith("BNP"))
                        {
                            if (short_f_name.Substring(5, 2) == "UP" ||
                                short_f_name.Substring(5, 2) == "UN" ||
                                short_f_name.Substring(5, 2) == "UD" ||
                                short_f_name.Substring(5, 2) == "TR" ||
                                short_f_name.Substring(5, 2) == "UK")
                            {
                                return true;
                            }
                        }
                        //PB1
                        if (short_f_name.StartsWith("PB1_UP")
                            || short_f_name.StartsWith("PB1_UN")
                            || short_f_name.StartsWith("PB1_UK")
                            || short_f_name.StartsWith("PB1_UD")
                            || short_f_name.StartsWith("PB1_TR")
                            || short_f_name.StartsWith("PB2_UP")
                            || short_f_name.StartsWith("PB2_UN")
                            || short_f_name.StartsWith("PB2_UK")
                            || short_f_name.StartsWith("PB2_UD")
                            || short_f_name.StartsWith("PB2_TR")
                            || short_f_name.StartsWith("UBP")
                            )
                        {
                            return true;
                        }

                        return false;
                    }
                    return (short_f_name.StartsWith("PB1_UNS_") && check_parent_tran_file_is_smev(short_f_name));

                }

                // In 6952-only mode, ON_UVNPDUS names and BUB notifications always count. PB1/PB2
                // and B-family names are judged by a three-character code at index 4 or index 5
                // respectively.
                if (out_es_sorting == EFns440OptOutEsSorting.FNS_OUT_SMEV_6952_ONLY)
                {

                    // This test runs before any length check and compares the upper-cased name.
                    if (short_f_name.ToUpper().StartsWith("ON_UVNPDUS")) return true;

                    // Substring(0, 3) needs at least three characters; a shorter name throws
                    // ArgumentOutOfRangeException here.
                    string pref_bz = short_f_name.Substring(0, 3).ToUpper();
                    if (pref_bz == "BZ1")
                    {
                        short_f_name = short_f_name.Substring(4);
                        // After the BZ1 unwrap the prefix is re-read from the inner name, and it
                        // stays "BZ1" when the inner name has three characters or fewer.
                        if (short_f_name.Length > 3)
                        {
                            pref_bz = short_f_name.Substring(0, 3).ToUpper();
                        }
                    }

                    string test_st = "";

                    // test_st stays "" when the name is too short, so none of the codes below can
                    // match.
                    if (pref_bz == "PB1" || pref_bz == "PB2")
                    {

                        if (short_f_name.Length > 7)
                        {
                            test_st = short_f_name.Substring(4, 3);
                        }
                    }
                    else if (pref_bz == "BOS" || pref_bz == "BNS" || pref_bz == "BVS" ||
                             pref_bz == "BVD" || pref_bz == "BNP" || pref_bz == "BDS" || pref_bz == "BDD")
                    {
                        if (short_f_name.Length > 8)
                        {
                            test_st = short_f_name.Substring(5, 3);
                        }
                    }
                    else if (pref_bz == "BUB") return true;

                    // Either code list returns true; test_st must equal one of the listed codes
                    // exactly.
                    if (
                    test_st == "ZSN" ||
                    test_st == "ZSO" ||
                    test_st == "ZSV" ||
                    test_st == "ZSD" ||
                    test_st == "RPO" ||
                    test_st == "RPS" ||
                    test_st == "ROO"
                    )
                        return true;
                    if (
                    test_st == "RBN" ||
                    test_st == "ZBO" ||
                    test_st == "ZBN" ||
                    test_st == "ZBV" ||
                    test_st == "PBN" ||
                    test_st == "PNP" ||
                    test_st == "BDN"
                    )
                        return true;

                    // PB1 receipts on FNS-prefixed files fall back to whether the parent transport
                    // row is marked is_smev.
                    if(short_f_name.StartsWith("PB1_FNS"))
                    {
                        return check_parent_tran_file_is_smev(short_f_name);
                    }
                    return false;



                }

                // Without a SMEV mode, only PB1/PB2 receipts with UP, UN or UK right after the
                // prefix qualify by name.
                if (short_f_name.StartsWith("PB1_UP")
                      || short_f_name.StartsWith("PB1_UN")
                      || short_f_name.StartsWith("PB1_UK")
                      || short_f_name.StartsWith("PB2_UP")
                      || short_f_name.StartsWith("PB2_UN")
                      || short_f_name.StartsWith("PB2_UK")
                      ) 
                        return true;
                // PB1_AFN_MIFNS00 receipts qualify only when their parent transport row is marked
                // is_smev.
                if (short_f_name.StartsWith("PB1_AFN_MIFNS00")) 
                    return check_parent_tran_file_is_smev(short_f_name);
            }
            return false;
        }
        //----------------------------------------
        public bool is_es_fname_ens_svk_type(string short_f_name,  EDocIOType io_type, EFns440OptOutEsSorting? out_es_sorting)
        {
            // Returns true only for incoming BOS or BNP names with UP, UN or UK at index 5 while
            // the mode is FNS_OUT_SMEV_SEL; null and every other mode give false.
            if (io_type == EDocIOType.DOC_IN)
            {
                // The two SMEV-only modes always give false here, because read_file_specs sets the
                // flags directly for them.
                if(out_es_sorting == EFns440OptOutEsSorting.FNS_OUT_SMEV_SEL_403 || out_es_sorting == EFns440OptOutEsSorting.FNS_OUT_SMEV_6952_ONLY)return false;
                if (short_f_name.Length < 7) return false;
                // pr holds exactly seven characters, so pr.Substring(5) is the two-character
                // subtype at index 5.
                string pr = short_f_name.Substring(0, 7);
                if (pr.StartsWith("BOS") || pr.StartsWith("BNP"))
                {
                    if(out_es_sorting == EFns440OptOutEsSorting.FNS_OUT_SMEV_SEL)
                    {
                        string tst = pr.Substring(5);
                        if (tst == "UP" ||
                            tst == "UN" ||
                            tst == "UK"
                            )
                            return true;
                    }

                }
            }
            return false;
        }
        //----------------------------------------
        bool check_parent_tran_file_is_smev(string arch_fname)
        {
            bool err_st;
            // Finds the archive's parent transport row by rebuilt name and hash; err_st is set by
            // the call but not read here.
            long parent_tr_id = get_fns_transp_parent_doc_id(arch_fname,out err_st);
            if(parent_tr_id > 0)
            {
                // True when at least one s_fns_files row of that transport is flagged is_smev; no
                // parent (id 0) gives false.
                if (db_conn.do_scalar_query("SELECT COUNT(*) FROM s_fns_files WHERE _tr_file_id = " + parent_tr_id.ToString()+ " AND is_smev",true,true)> 0)
                    return true;
            }
            return false;
        }
        //-------------------------------------------
        protected long _search_file_by_hash(int doc_hash,string f_name = "")
        {
            // Looks up s_fns_files rows by the 32-bit name hash, then compares each stored short
            // name (upper case, no extension) with f_name so that another name with the same hash
            // is not taken.
            NpgsqlDataReader dr = null;
            // Rows come in dt_create order and each match overwrites res, so the newest matching
            // row wins; 0 means no match. With an empty f_name every hash hit is accepted and the
            // last one is returned.
            db_conn.do_exec_query("SELECT file_id, f_short_name from s_fns_files WHERE _fname_hash32 = " + doc_hash.ToString() + " ORDER BY dt_create", out dr, true, false);
            int res = 0;
            while (dr.Read())
            {
                if (f_name != "")
                {
                    string test_name = Path.GetFileNameWithoutExtension(dr["f_short_name"] as string).ToUpper();
                    // file_id is read as int and widened to the long result.
                    if (test_name == f_name) res = (int)dr["file_id"];
                }
                else res = (int)dr["file_id"];
            }
            dr.Close();
            return res;
        }
        //------------------------------------------
        public long find_source_es_doc_id_by_file_id(string ref_str_id)
        {
            // Finds the s_fns_files row whose es_file_id equals the reference id taken from an SFR
            // receipt. With several rows the last by dt_create is kept; 0 means none. The id is
            // quoted by sql_utils.StrVal.
            NpgsqlDataReader dr = null;
            db_conn.do_exec_query("SELECT file_id FROM s_fns_files WHERE es_file_id = " + sql_utils.StrVal(ref_str_id) + " ORDER BY dt_create",
                out dr, true, false);
            int res = 0;
            while (dr.Read())
            {
                res = (int)dr["file_id"];
            }
            dr.Close();
            return res;

        }
        //------------------------------------------
        public List<REventRuleFileErrorFns440In> get_440_error_file_list_by_evts(List<long> evt_ids)
        {
            // Builds one REventRuleFileErrorFns440In per event id that has a valid record in
            // s_events_files_440err, then adds the event time and the SMEV mark from s_events.
            List<REventRuleFileErrorFns440In> result_list = new List<REventRuleFileErrorFns440In>();
            // The list is sorted in place, so the caller's list is reordered and results come out
            // in ascending event id order.
            evt_ids.Sort();
            NpgsqlDataReader dr = null;
            for (int i = 0; i < evt_ids.Count; i++)
            {

                db_conn.do_exec_query("SELECT file_id, evt_id, file_name, is_archive, rc_error_message FROM s_events_files_440err " +
                                        " WHERE evt_id = " + evt_ids[i].ToString() + " ORDER BY file_id ", out dr, true, true);
                bool is_err = false;
                // The record constructor reads from dr and reports is_err; events without a valid
                // record are left out of the result.
                REventRuleFileErrorFns440In new_rec = new REventRuleFileErrorFns440In(dr, out is_err);
                if (!is_err)
                {
                    result_list.Add(new_rec);
                    // The same dr variable receives the s_events query for this event's time.
                    db_conn.do_exec_query("  SELECT evt_time FROM s_events WHERE evt_id= " + evt_ids[i].ToString(), out dr, true, true);
                    if (dr.Read())
                    {
                        DateTime evt_t = (DateTime)dr["evt_time"];
                        // The stored event time is converted to local time before it is set on the
                        // record.
                        evt_t = evt_t.ToLocalTime();
                        new_rec.set_date_time(evt_t);
                    }
                    dr.Close();
                    // The SMEV mark is a bit test of s_events.flags against EVT_TYPE_WAS_SMEV_EVT
                    // done in SQL; a count above 0 calls set_is_smev.
                    if (db_conn.do_scalar_query("SELECT COUNT(*) FROM s_events WHERE evt_id=" + evt_ids[i].ToString() + " AND (flags & " + ((UInt32)CEExEventFlag.EVT_TYPE_WAS_SMEV_EVT).ToString() + " > 0)", true, true) > 0)
                        new_rec.set_is_smev();
                }
            }
            return result_list;
        }
        //--------------------------------------------
        protected long _search_tr_file_by_hash(int doc_hash, string f_name = "")
        {
            // Same hash-then-name search as _search_file_by_hash, but over s_tr_files ordered by
            // crea_time. Returns the tr_file_id of the last matching row, or 0.
            NpgsqlDataReader dr = null;
            db_conn.do_exec_query("SELECT tr_file_id, f_short_name from s_tr_files WHERE _fname_hash32 = " + doc_hash.ToString() + " ORDER BY crea_time", out dr, true, false);
            int res = 0;
            while (dr.Read())
            {
                if (f_name != "")
                {
                    string test_name = Path.GetFileNameWithoutExtension(dr["f_short_name"] as string).ToUpper();
                    if (test_name == f_name) res = (int)dr["tr_file_id"];
                }
                else res = (int)dr["tr_file_id"];
            }
            dr.Close();
            return res;
        }
        //-------------------------------------------
        protected DateTime _search_tr_file_cr_date_by_hash(int doc_hash, string f_name = "")
        {
            // Returns a crea_time from the s_tr_files rows sharing the name hash, or MinValue when
            // none is found; analyze_for_doubles_transp_files treats any other value as an earlier
            // copy of the file.
            DateTime res_date = DateTime.MinValue;
         
            NpgsqlDataReader dr = null;
            db_conn.do_exec_query("SELECT tr_file_id,crea_time, f_short_name from s_tr_files WHERE _fname_hash32 = " + doc_hash.ToString() + " ORDER BY crea_time", out dr, true, false);
            while (dr.Read())
            {
                if (f_name != "")
                {
                    string test_name = Path.GetFileNameWithoutExtension(dr["f_short_name"] as string).ToUpper();
                    if (test_name == f_name)
                    {
                        int doc_id = (int)dr["tr_file_id"];
                    }
                    res_date = (DateTime)dr["crea_time"];
                }
                else
                {
                    int doc_id = (int)dr["tr_file_id"];                   
                }
            }
            dr.Close();
            return res_date;
        }
        //-------------------------------------------
        protected DateTime _search_fns_file_cr_date_by_hash(int doc_hash, string f_name,out string str_own_proc_res)
        {
            // Among s_fns_files rows with the hash, the last one in dt_create order whose short
            // name matches f_name supplies dt_create and its str_proc_res ("" for NULL). MinValue
            // and "" mean no match. f_name must already be upper case without extension, because
            // the stored names are normalised that way before comparison.
            str_own_proc_res = "";
            DateTime res_date = DateTime.MinValue;
           
            NpgsqlDataReader dr = null;
            db_conn.do_exec_query("SELECT dt_create, f_short_name,str_proc_res from s_fns_files WHERE _fname_hash32 = " + doc_hash.ToString() + " ORDER BY dt_create", out dr, true, false);
            while (dr.Read())
            {
               
                    string test_name = Path.GetFileNameWithoutExtension(dr["f_short_name"] as string).ToUpper();
                    if (test_name == f_name)
                    {

                        res_date = (DateTime)dr["dt_create"];
                        if (dr["str_proc_res"] != DBNull.Value) str_own_proc_res = dr["str_proc_res"] as string;
                        else str_own_proc_res = "";

                    }
                
            }
            dr.Close();
            return res_date;
        }
        //-------------------------------------------
        protected long get_fns_transp_parent_doc_id(string file_name, out bool err_status)
        {
            // Resolves the parent name and looks it up in s_tr_files. err_status becomes true only
            // when a parent name exists but no row matches; a name without a parent rule returns 0
            // with err_status false.
            err_status = false;
            string parent_doc_name = get_fns_parent_doc_name(file_name);
            if (parent_doc_name == "") return 0;
            int doc_hash = _hash32(parent_doc_name);

            long res = _search_tr_file_by_hash(doc_hash, parent_doc_name);
            if (res == 0) err_status = true;
            return res;
        }
        //-------------------------------------------
        protected long get_fns_parent_doc_id(string file_name, out bool err_status)
        {
            // Same as get_fns_transp_parent_doc_id, but the parent is searched among documents in
            // s_fns_files.
            err_status = false;
            string parent_doc_name = get_fns_parent_doc_name(file_name);
            if (parent_doc_name == "") return 0;
            int doc_hash = _hash32(parent_doc_name);

            long res = _search_file_by_hash(doc_hash, parent_doc_name);
            if (res == 0) err_status = true;
            return res;
        }
        //------------------------------------------
        protected string get_fns_root_doc_name(string file_name)
        {
            // Like get_fns_parent_doc_name, and for 311 it returns the same one-step result. For
            // 440 it recurses: while the stripped name still matches a rule it keeps stripping,
            // and the deepest name reached is the root.
            file_name = Path.GetFileNameWithoutExtension(file_name).ToUpper();
            if (volume == EFnsVolumeType.FNS_VOLUME_311)
            {
                if (file_name.Length < 4) return "";
                string pref_st = file_name.Substring(0, 4), pref_st_3 = file_name.Substring(0, 3), pref_st_2 = file_name.Substring(0, 2);
                if (pref_st == "UVAN" ||
                    pref_st == "UVBN" ||
                    pref_st == "UVEN" ||
                    pref_st_3 == "UVC" ||
                    pref_st_3 == "UVD") return _str_substract(file_name, 2, 0);
                if (pref_st_3[2] == 'C' || pref_st_3[2] == 'D') return "";
                if (pref_st_3[2] == 'F' ||
                    pref_st_3[2] == 'E' ||
                    pref_st_3[2] == 'K' ||
                    pref_st_3[2] == 'P' ||
                    pref_st_3[2] == 'N' ||
                    pref_st_3[2] == 'T' ||
                    pref_st_3[2] == 'R')
                {
                    if (pref_st_2 == "SB" || pref_st_2 == "SF")
                    {
                        file_name = file_name.Remove(2, 1);
                        file_name = file_name.Insert(2, "C");
                        return file_name;
                    }
                    else if (pref_st_2 == "SE" || pref_st_2 == "SK")
                    {
                        file_name = file_name.Remove(2, 1);
                        file_name = file_name.Insert(2, "D");
                        return file_name;
                    }
                }
                return "";
            }
            else if (volume == EFnsVolumeType.FNS_VOLUME_440)
            {
                if (file_name.Length < 3) return "";
                string pref_st = file_name.Substring(0, 3); string pref_st_2 = "";
                if (file_name.Length >= 6) pref_st_2 = file_name.Substring(0, 6);
                string res_elem_root_far_formal_name = "";
                // Same per-prefix stripping as the parent rule; the result is then tested again
                // against these rules.
                if (pref_st == "BZ1") res_elem_root_far_formal_name = _str_substract(file_name, 4, 9);
                else if (pref_st_2 == "KWTFCB") res_elem_root_far_formal_name = _str_substract(file_name, 7, 0);
                else if (pref_st_2 == "IZVTUB") res_elem_root_far_formal_name = _str_substract(file_name, 7, 0);
                else if (pref_st == "PB1") res_elem_root_far_formal_name = _str_substract(file_name, 4, 0);
                else if (pref_st == "PB2") res_elem_root_far_formal_name = _str_substract(file_name, 4, 5);
                else if (pref_st == "BNS" || pref_st == "BOS" || 
                        pref_st == "BVS" || pref_st == "BVD" || pref_st == "BNP" || 
                        pref_st == "BDS" || pref_st == "BDD") 
                {
                    // The length above 36 guarantees that Substring(5, 31) fits.
                    if (file_name.Length > 36) res_elem_root_far_formal_name = file_name.Substring(5, 31);
                }
                if (res_elem_root_far_formal_name != "")
                {

                    // When the inner name has no rule the call returns "", and the current inner
                    // name is taken as the root.
                    string res = get_fns_root_doc_name(res_elem_root_far_formal_name);
                    if (res == "") return res_elem_root_far_formal_name;
                    return res;
                }
                return "";
            }
            return "";
        }
        //============================================
        protected void read_sfr_es_id(string full_f_name, out string err,  out string es_str_id,out DateTime doc_date)
        {
            // Reads the ИдФайл attribute of the first Файл element and the ДатаСооб attribute of
            // the first Документ element from an SFR SMEV document. A missing element or attribute
            // throws and its message lands in err, so es_str_id may already be set while doc_date
            // stays MinValue.
            doc_date = DateTime.MinValue;
            err = "";
            es_str_id = "";
            err = "";
            try
            {
                XmlDocument myDocument = new XmlDocument();
                myDocument.Load(full_f_name);
                XmlNode n1, n2;

                // GetElementsByTagName with "*" as namespace matches the local name in any
                // namespace; the plain-name call is a second try.
                XmlNodeList fl_list = myDocument.GetElementsByTagName("Файл", "*");
                if (fl_list.Count == 0) fl_list = myDocument.GetElementsByTagName("Файл");
                if (fl_list == null || fl_list.Count == 0) throw new SystemException("Не найден эл-т *:Файл");
                n1 = fl_list[0];
                if (n1.Attributes["ИдФайл"] != null)
                {
                    es_str_id = n1.Attributes["ИдФайл"].Value.Trim();
                }
                else
                    throw new SystemException("Не найден атрибут sb:Файл-ИдФайл");

                XmlNodeList doc_list = myDocument.GetElementsByTagName("Документ");
                if (doc_list.Count > 0)
                {
                    n2 = doc_list[0];
                    if (n2.Attributes["ДатаСооб"] != null)
                    {
                        // The message date is parsed by xml_utils.read_date_time_type4512 with an
                        // empty second argument.
                        doc_date = xml_utils.read_date_time_type4512(n2.Attributes["ДатаСооб"].Value, "");
                    }
                    else
                        throw new SystemException("Не найден атрибут ДатаСооб");
                }
                else throw new SystemException("Не найден эл-т Документ");
            }
            catch (SystemException rr)
            {
                // Only SystemException is caught; XmlException, IO errors and the exceptions
                // thrown above all derive from it, so any of them becomes the err text.
                err = rr.Message;
            }
        }
        //=========================
        protected DateTime read_dt_kvit_sfr_311(string full_f_name, out string err, out string proc_res, out uint proc_flag, out string ref_str_id, out string es_str_id)

        {
            // Parses an SFR receipt for the Файл id, the Документ reference to the original file
            // (ИдФайлИсх), the processing code and text, and every nonzero error code, and returns
            // ДатаОбр. A missing required part sets err and returns MinValue. A Документ without
            // ДатаОбр also returns MinValue, but with err empty.
            err = "";
            proc_res = "";
            proc_flag = 0;
            es_str_id = "";
            ref_str_id = "";
            try
            {

                XmlDocument myDocument = new XmlDocument();
                myDocument.Load(full_f_name);
                
                XmlNodeList fl_list = myDocument.GetElementsByTagName("Файл","*");
                if(fl_list == null || fl_list.Count == 0) throw new SystemException("Не найден эл-т sf:Файл");
                XmlNode n1 = fl_list[0];
                // A missing ИдФайл is tolerated here, unlike in read_sfr_es_id.
                if (n1.Attributes["ИдФайл"] != null)
                {
                    es_str_id = n1.Attributes["ИдФайл"].Value.Trim();
                }
                

                fl_list = myDocument.GetElementsByTagName("Документ", "*");

                XmlNode n2 = null;    
                if (fl_list.Count > 0)
                {
                    n2 = fl_list[0];
                    if (n2.Attributes["ИдФайлИсх"] != null)
                    {
                        // ИдФайлИсх is what read_file_specs uses to find the receipt's parent
                        // through find_source_es_doc_id_by_file_id.
                        ref_str_id = n2.Attributes["ИдФайлИсх"].Value;
                    }
                    else
                        throw new SystemException("Не нашли атрибут ИдФайлИсх");

                    if (n2.Attributes["КодОбр"] != null)
                    {
                        string cod_rez = n2.Attributes["КодОбр"].Value.Trim();
                        // КодОбр values 0 and 2 both map to FSS_PROC_STATUS_CORR, 1 maps to
                        // FSS_PROC_STATUS_OK, and any other value leaves proc_flag at 0.
                        if (cod_rez == "0") proc_flag = CEFnsDocProcStatus.FSS_PROC_STATUS_CORR; //processing not done
                        else if (cod_rez == "1") proc_flag = CEFnsDocProcStatus.FSS_PROC_STATUS_OK; //processing done
                        else if (cod_rez == "2") proc_flag = CEFnsDocProcStatus.FSS_PROC_STATUS_CORR; //processing done with errors
                    }
                    else throw new SystemException("Не могу найти КодОбр"); ;

                    if (n2.Attributes["РезОбр"] != null)
                    {
                        proc_res = n2.Attributes["РезОбр"].Value.Trim();
                    }
                    else throw new SystemException("Не могу найти РезОбр");

                    // Each Ошибки element with a nonzero КодОшибки adds a line with the code and,
                    // if present, its name. A non-numeric code makes int.Parse throw
                    // FormatException, which becomes err.
                    XmlNodeList err_list = myDocument.GetElementsByTagName("Ошибки");
                    for (int i = 0; i < err_list.Count; i++)
                    {
                        XmlNode n = err_list[i];
                        if (n.Attributes["КодОшибки"] != null)
                        {
                            if (int.Parse(n.Attributes["КодОшибки"].Value) != 0)
                            {
                                if (proc_res != "") proc_res += "\r\n";
                                proc_res += "КодОшибки-" + n.Attributes["КодОшибки"].Value.Trim();
                                if (n.Attributes["НаимОшибки"] != null)
                                {
                                    proc_res += ":" + n.Attributes["НаимОшибки"].Value.Trim();
                                }
                            }
                        }
                    }


                    if (n2.Attributes["ДатаОбр"] != null)
                    {
                        return xml_utils.read_date_time_type2(n2.Attributes["ДатаОбр"].Value);

                    }
                }
                else
                {
                    throw new SystemException("не нашли эл-т sf:Документ");
                }



            }
            catch (SystemException rr)
            {
                err = rr.Message;
            }
            // Reached after a caught exception, or when the Документ lacks ДатаОбр.
            return DateTime.MinValue;
        }
        //-------------------------------------------
        protected DateTime read_dt_kvit_311(string full_f_name, out string err, out string proc_res, out uint proc_flag)
        {

            // Reads a 311 receipt. The third name character decides where the result comes from:
            // P, N, R and T receipts take their flag and text from the name, and all others from
            // КодОбр and РезОбр in the file. Error lines are then appended and ДатаОбр of the
            // first Документ is returned.
            proc_res = ""; proc_flag = 0; bool denied = false;
            string f_name_upper = Path.GetFileNameWithoutExtension(full_f_name).ToUpper();
            // Names of four characters or fewer are rejected before the file is loaded.
            if (f_name_upper.Length > 4)
            {
                // P and N are the PFR receipt letters and R and T the FSS ones in read_file_specs;
                // for these the file's КодОбр is not read.
                if (f_name_upper[2] == 'P' || f_name_upper[2] == 'N' || f_name_upper[2] == 'R' || f_name_upper[2] == 'T') denied = true;
            }
            else
            {
                err = "Имя файла не удовлетворяет требованиям разбора";
                return DateTime.MinValue;
            }
            err = "";
            try
            {

                XmlDocument myDocument = new XmlDocument();
                myDocument.Load(full_f_name);
                XmlNode n = null;

                XmlNodeList doc_list = myDocument.GetElementsByTagName("Документ");
                if (doc_list.Count > 0)
                {
                    n = doc_list[0];

                    // КодОбр 0, 1 and 2 map to FNS ERROR, OK and WARN; any other value leaves flag
                    // 0 and an empty text.
                    if (!denied)
                    {
                        if (n.Attributes["КодОбр"] != null)
                        {
                            string cod_rez = n.Attributes["КодОбр"].Value.Trim();
                            if (cod_rez == "0")
                            {
                                proc_res = "Не принято";
                                proc_flag = CEFnsDocProcStatus.FNS_PROC_STATUS_ERROR; //processing not done
                            }
                            else if (cod_rez == "1")
                            {

                                proc_res = "Принято";
                                proc_flag = CEFnsDocProcStatus.FNS_PROC_STATUS_OK; //processing done
                            }
                            else if (cod_rez == "2")
                            {
                                proc_res = "Принято с ошибками";
                                proc_flag = CEFnsDocProcStatus.FNS_PROC_STATUS_WARN; //processing done with errors
                            }
                        }
                        // РезОбр, when present, replaces the text chosen from КодОбр while the
                        // flag stays.
                        if (n.Attributes["РезОбр"] != null)
                        {
                            proc_res = n.Attributes["РезОбр"].Value.Trim();
                        }
                    }
                    else
                    {

                        // Example: an "SBP..." name sets PFR_PROC_STATUS_OK, and an "SFT..." name
                        // sets FSS_PROC_STATUS_CORR.
                        if (f_name_upper[2] == 'P') { proc_flag = CEFnsDocProcStatus.PFR_PROC_STATUS_OK; proc_res = "Принято без ошибок"; }
                        if (f_name_upper[2] == 'R') { proc_flag = CEFnsDocProcStatus.FSS_PROC_STATUS_OK; proc_res = "Принято без ошибок"; }
                        if (f_name_upper[2] == 'N') { proc_flag = CEFnsDocProcStatus.PFR_PROC_STATUS_CORR; proc_res = "Необходима корректировка"; }
                    
                        if (f_name_upper[2] == 'T') { proc_res = "Необходима корректировка"; proc_flag = CEFnsDocProcStatus.FSS_PROC_STATUS_CORR; }

                    }
                    // Error lines are added for every receipt kind, each on its own line after any
                    // existing text.
                    XmlNodeList err_list = myDocument.GetElementsByTagName("Ошибки");
                    for (int i = 0; i < err_list.Count; i++)
                    {
                        XmlNode n1 = err_list[i];
                        if (n1.Attributes["КодОшибки"] != null)
                        {
                            if (int.Parse(n1.Attributes["КодОшибки"].Value) != 0)
                            {
                                if (proc_res != "") proc_res += "\r\n";
                                proc_res += "КодОшибки-" + n1.Attributes["КодОшибки"].Value.Trim();
                                if (n1.Attributes["НаимОшибки"] != null)
                                {
                                    proc_res += ":" + n1.Attributes["НаимОшибки"].Value.Trim();
                                }
                            }
                        }
                    }


                    if (n.Attributes["ДатаОбр"] != null)
                    {
                        return xml_utils.read_date_time_type2(n.Attributes["ДатаОбр"].Value);
                    }
                }
                // Reached when there is no Документ or it has no ДатаОбр; the flag and text read
                // above are still returned through the outs.
                err = "не можем загрузить параметр 'ДатаОбр' !";

            }
            catch (SystemException rr)
            {
                err = rr.Message;
            }
            return DateTime.MinValue;
        }
        //------------------------------
        protected DateTime read_dt_pb12(string full_f_name, out string err, out string proc_res, out uint proc_flag,out DateTime smev_q_date)
        {
            // Reads a PB1 or PB2 receipt. It scans every Результат, then looks for a date in
            // ПОДБНПРИНТ, ДОКНО, СведЗапр and СведРеш in that order and returns the first one
            // found. smev_q_date is filled only from ДОКНО's ДатаОчередь.
            smev_q_date = DateTime.MinValue;
            proc_res = ""; proc_flag = 0;
            string f_name_upper = Path.GetFileNameWithoutExtension(full_f_name).ToUpper();
            // Names of four characters or fewer are rejected, which also protects the index-2
            // reads below.
            if (f_name_upper.Length <= 4)
            {
                err = "Имя файла не удовлетворояет требованиями разбора";
                return DateTime.MinValue;
            }
            err = "";
            try
            {

                XmlDocument myDocument = new XmlDocument();
                myDocument.Load(full_f_name);
                XmlNode n = null;
                XmlNodeList res_list = myDocument.GetElementsByTagName("Результат");
                // With several Результат elements each one overwrites proc_flag, so the last
                // decides; a positive result also replaces proc_res as a whole rather than
                // appending.
                for (int i = 0; i < res_list.Count; i++)
                {
                    XmlNode n1 = res_list[i];
                    if (n1.Attributes["КодРезПроверки"] != null)
                    {
                        // The literal 01 is just 1, so "01" and "1" both count as positive; any
                        // other code is negative and is appended with its explanation.
                        if (int.Parse(n1.Attributes["КодРезПроверки"].Value) != 01)
                        {
                            if (proc_res != "") proc_res += ",";
                            proc_res += "КодРезультата-" + n1.Attributes["КодРезПроверки"].Value;
                            if (n1.Attributes["Пояснение"] != null)
                            {
                                if (proc_res != "") proc_res += ",";
                                proc_res += "Пояснение-" + n1.Attributes["Пояснение"].Value;
                            }
                            // The third character of the upper-cased name is '1' for PB1, and any
                            // other value is handled as PB2; PB2 gets PB2_PROC_STATUS_WARN on both
                            // negative and positive results.
                            if (f_name_upper[2] == '1') proc_flag = CEFnsDocProcStatus.PB1_PROC_STATUS_ERROR;
                            else proc_flag = CEFnsDocProcStatus.PB2_PROC_STATUS_WARN;
                        }
                        else
                        {
                            proc_res = "положительный (01)";
                            if (f_name_upper[2] == '1') proc_flag = CEFnsDocProcStatus.PB1_PROC_STATUS_OK;
                            else proc_flag = CEFnsDocProcStatus.PB2_PROC_STATUS_WARN;
                        }
                    }
                }

                //read date
                XmlNodeList lst = myDocument.GetElementsByTagName("ПОДБНПРИНТ");
                // Each date source is tried in turn, and the first element whose attribute is
                // present decides the result.
                if (lst.Count > 0)
                {
                    n = lst[0];
                    if (n.Attributes["ДатаВремяПроверки"] != null)
                    {
                        return xml_utils.read_date_time_type1(n.Attributes["ДатаВремяПроверки"].Value);
                    }
                }

                // ДатаОчередь is read before the date return, so smev_q_date is set even when the
                // returned date comes from this element.
                lst = myDocument.GetElementsByTagName("ДОКНО");
                if (lst.Count > 0)
                {
                    n = lst[0];
                    if (n.Attributes["ДатаОчередь"] != null)
                    {
                        string st_s = n.Attributes["ДатаОчередь"].Value;
                        smev_q_date = xml_utils.read_date_time_type3(st_s);
                    }
                    if (n.Attributes["ДатаВремяПроверки"] != null)
                    {
                        return xml_utils.read_date_time_type1(n.Attributes["ДатаВремяПроверки"].Value);
                    }
                   

                }
                // Request and decision dates use read_date_time_type3, unlike the check times
                // above.
                lst = myDocument.GetElementsByTagName("СведЗапр");
                if (lst.Count > 0)
                {
                    n = lst[0];
                    if (n.Attributes["ДатаЗапр"] != null)
                    {
                        return xml_utils.read_date_time_type3(n.Attributes["ДатаЗапр"].Value);
                    }


                }

                lst = myDocument.GetElementsByTagName("СведРеш");
                if (lst.Count > 0)
                {
                    n = lst[0];
                    if (n.Attributes["ДатаРеш"] != null)
                    {
                        return xml_utils.read_date_time_type3(n.Attributes["ДатаРеш"].Value);
                    }


                }
                return DateTime.MinValue; ;
            }
            catch (SystemException rr)
            {
                err = rr.Message;
            }

            return DateTime.MinValue;
        }
        //---------------------------------------------
        protected DateTime read_dt_izvtub(string full_f_name, out string err, out string st_proc_res, out uint proc_flag)
        {
            // Reads the first ИЗВЦБКОНТР element. КодРезПроверки 1 gives TK_PROC_STATUS_OK with a
            // positive text; any other value gives TK_PROC_STATUS_BAD with the code and
            // explanation.
            st_proc_res = "";
            proc_flag = 0;
            err = "";
            try
            {

                XmlDocument myDocument = new XmlDocument();
                myDocument.Load(full_f_name);
                XmlNodeList nl = myDocument.GetElementsByTagName("ИЗВЦБКОНТР");
                XmlNode n = null;
                if (nl.Count > 0)
                {
                    n = nl[0];
                    if (n.Attributes["КодРезПроверки"] != null)
                    {
                        // A non-numeric code makes int.Parse throw, and the message becomes err.
                        if (int.Parse(n.Attributes["КодРезПроверки"].Value) != 1)
                        {
                            proc_flag = CEFnsDocProcStatus.TK_PROC_STATUS_BAD;
                            st_proc_res = "Код-" + n.Attributes["КодРезПроверки"].Value;
                            if (n.Attributes["Пояснение"] != null)
                            {
                                st_proc_res += ":" + n.Attributes["Пояснение"].Value;
                            }
                        }
                        else { st_proc_res = "Положительный"; proc_flag = CEFnsDocProcStatus.TK_PROC_STATUS_OK; };
                    }
                    // The date comes from ДатаВремяПроверки or, failing that, from the shorter
                    // attribute name ДатаВремПроверки.
                    if (n.Attributes["ДатаВремяПроверки"] != null)
                    {
                        return xml_utils.read_date_time_type1(n.Attributes["ДатаВремяПроверки"].Value);
                    }

                    if (n.Attributes["ДатаВремПроверки"] != null)
                    {
                        return xml_utils.read_date_time_type1(n.Attributes["ДатаВремПроверки"].Value);
                    }
                }
                // Set only when neither date attribute nor the element exists; the status read
                // above is still returned.
                err = " не может загрузить параметр 'ДатаВремПроверки'!";

            }
            catch (SystemException rr)
            {
                err = rr.Message;
            }
            return DateTime.MinValue;
        }
        //--------------------------------------------------
        protected DateTime read_dt_kwtfcb(string full_f_name, out string err, out string st_proc_res, out uint proc_flag, out DateTime smev_q_date)
        {
            // Reads a KWTFCB receipt. Every Результат with a code adds a line, and the last one
            // sets FNS_PROC_STATUS_OK or FNS_PROC_STATUS_ERROR. Date and queue date come from the
            // first КВТНОПРИНТ.
            smev_q_date = DateTime.MinValue;
            err = "";
            st_proc_res = "";
            proc_flag = 0;
            // com_code_set records that at least one КодРезПроверки was seen; without one the
            // method throws and reports err.
            bool com_code_set = false;
            try
            {
                XmlDocument myDocument = new XmlDocument();
                myDocument.Load(full_f_name);
                XmlNodeList nl = myDocument.GetElementsByTagName("КВТНОПРИНТ");
                XmlNode n = null;

                XmlNodeList res_list = myDocument.GetElementsByTagName("Результат");
                for (int i = 0; i < res_list.Count; i++)
                {
                    XmlNode n1 = res_list[i];
                    if (n1.Attributes["КодРезПроверки"] != null)
                    {
                        com_code_set = true;
                        if (st_proc_res != "") st_proc_res += "\r\n";
                        // Code 01 parses to 1 and counts as positive; any other code gives an
                        // error line with its explanation.
                        if (int.Parse(n1.Attributes["КодРезПроверки"].Value) != 01)
                        {
                            st_proc_res += "Код-" + n1.Attributes["КодРезПроверки"].Value;
                            if (n1.Attributes["Пояснение"] != null)
                            {
                                st_proc_res += ":" + n1.Attributes["Пояснение"].Value;
                            }
                            proc_flag = CEFnsDocProcStatus.FNS_PROC_STATUS_ERROR;

                        }
                        else
                        {
                            st_proc_res += "Положительный(01)";
                            proc_flag = CEFnsDocProcStatus.FNS_PROC_STATUS_OK;
                        }
                    }
                }
                if (!com_code_set) throw new SystemException("Не найден обязательный атрибут КодРезПроверки!");

                // Without a КВТНОПРИНТ element, or without its date attribute, the method returns
                // MinValue with err empty.
                if (nl.Count > 0)
                {
                    n = nl[0];
                    if(n.Attributes["ДатаОчередь"] != null)
                    {
                        string st_s = n.Attributes["ДатаОчередь"].Value;
                        smev_q_date = xml_utils.read_date_time_type3(st_s);
                    }

                    if (n.Attributes["ДатаВремяПроверки"] != null)
                    {
                        return xml_utils.read_date_time_type1(n.Attributes["ДатаВремяПроверки"].Value);
                    }
                    }
            }
            catch (SystemException rr)
            {
                err = rr.Message;
            }
            return DateTime.MinValue;
        }
        //-----------------------------------
        protected DateTime read_dt_uvanbn
            (string full_f_path, out string err_txt, out string st_proc_res, out uint proc_flag)
        {
            // Reads a 311 archive notification. REZ_ARH text "принят" (compared after Trim and
            // ToLower) gives TK_PROC_STATUS_OK, and any other text gives TK_PROC_STATUS_BAD. The
            // date is DATE_UV, combined with TIME_UV when that element exists.
            st_proc_res = "";
            proc_flag = 0;
            err_txt = "";
            try
            {

                XmlDocument myDocument = new XmlDocument();
                myDocument.Load(full_f_path);
                XmlNodeList nl = null;
                XmlNode n = null;
                // A missing REZ_ARH only sets err_txt; reading continues, so a date can still be
                // returned together with that message.
                nl = myDocument.GetElementsByTagName("REZ_ARH");
                if (nl.Count > 0)
                {
                    n = nl[0];
                    st_proc_res = n.InnerText.Trim().ToLower();
                    if (st_proc_res == "принят")
                        proc_flag = CEFnsDocProcStatus.TK_PROC_STATUS_OK;
                    else
                        proc_flag = CEFnsDocProcStatus.TK_PROC_STATUS_BAD;

                }
                else err_txt = "не могу загрузить параметр 'REZ_ARH'!";

                // Reached even when REZ_ARH was missing; a missing DATE_UV appends its own message
                // to err_txt.
                nl = myDocument.GetElementsByTagName("DATE_UV");
                n = null;

                if (nl.Count > 0)
                {
                    n = nl[0];

                    string st_date = n.InnerText.Trim();
                    XmlNodeList t_nl = myDocument.GetElementsByTagName("TIME_UV");
                    if (t_nl.Count > 0)
                    {
                        DateTime part_date = xml_utils.read_date_time_type2(st_date);
                        n = t_nl[0];
                        // The date part is parsed first and then passed to read_time_type_1459,
                        // which combines it with TIME_UV.
                        return xml_utils.read_time_type_1459(n.InnerText.Trim(), part_date);
                    }
                    else
                    {
                        return xml_utils.read_date_time_type2(st_date);
                    }
                }
                err_txt += "не могу загрузить параметр 'DATE_UV'!";


            }
            catch (SystemException rr)
            {
                err_txt = rr.Message;
            }
            return DateTime.MinValue;
        }

        //-------------------------------------------
        protected long get_fns_root_doc_id(string file_name, out bool err_status)
        {
            // Resolves the root name and looks it up among documents in s_fns_files; err_status is
            // true only when a root name exists but no row matches.
            err_status = false;
            string root_doc_name = get_fns_root_doc_name(file_name);
            if (root_doc_name == "") return 0;
            int doc_hash = _hash32(root_doc_name);

            long res = _search_file_by_hash(doc_hash, root_doc_name);
            if (res == 0) err_status = true;
            return res;
        }
        //------------------------
        protected string get_fns_nalog_number(string file_name)
        {
            // The 440 volume has no number in its names, so "" is returned.
            if (volume == EFnsVolumeType.FNS_VOLUME_440) return "";


            if (volume == EFnsVolumeType.FNS_VOLUME_311)
            {
                // For 311 a fixed slice near the end of the name is returned. A 50-character name
                // gives the 20 characters starting 24 from the end, and any other name of at least
                // 22 characters gives the 18 starting 22 from the end. Example: a 30-character
                // name gives the characters at indices 8 to 25.
                string f_name = Path.GetFileNameWithoutExtension(file_name).ToUpper();
                if (f_name.Length < 22) return "";

                if (f_name.Length == 50)
                {
                    f_name = f_name.Substring(f_name.Length - 24);

                    f_name = f_name.Substring(0, 20);

                }
                else
                {
                    f_name = f_name.Substring(f_name.Length - 22);
                    f_name = f_name.Substring(0, 18);
                }
                return f_name;
            }
            return "";
        }
        //---------------------------
        public static bool is_f_name_kwtfcb(string short_f_name)
        {
            // Case-insensitive prefix test on the short name.
            if (short_f_name.ToLower().StartsWith("kwtfcb")) return true;
            return false;
        }
        //------------
        public void get_elements_by_parent_id(long search_id, long parent_doc_id, out List<RFnsListElem> elems)
        {
            // Fills elems with the parent row first when parent_doc_id is above 0. Then it adds
            // the row search_id itself and every row whose emsg_parent_id is search_id, all
            // ordered by file_id.
            elems = new List<RFnsListElem>();
            NpgsqlDataReader dr = null;
            if (parent_doc_id > 0)
            {
                db_conn.do_exec_query("SELECT * FROM s_fns_files WHERE file_id = " + parent_doc_id.ToString() + " ORDER BY file_id",
                    out dr, true, false);
                if (dr.Read())
                {
                    elems.Add(new RFnsListElem(dr, false, false));
                }
                dr.Close();
            }

            // The OR clause brings the search_id row into the same ordered result as its children.
            db_conn.do_exec_query("SELECT * FROM s_fns_files WHERE (emsg_parent_id = " + search_id.ToString()+ " AND file_id != "+search_id.ToString() +
                ") OR file_id =" + search_id.ToString() + " ORDER BY file_id",
                out dr, true, false);

            while (dr.Read())
            {
                elems.Add(new RFnsListElem(dr, false, false));
            }
            dr.Close();


        }
        //---------------------
        
        //----------------------
        public bool analyze_for_doubles_transp_files(FnsTranRequisites curr_doc, out string err_msg)
        {
            // Returns false with a message when a transport file of the same name was registered
            // before, or true with "" otherwise.
            int doc_hash = _hash32(Path.GetFileNameWithoutExtension(curr_doc.short_f_name).ToUpper());
            // The hash is computed the same way as in register_tr_file_db, so it finds rows
            // written there.
            DateTime search_date = _search_tr_file_cr_date_by_hash(doc_hash, curr_doc.short_f_name.ToUpper());
            if (search_date != DateTime.MinValue)
            {
                err_msg = "Транспортный файл '" + curr_doc.short_f_name + "' был уже ранее принят в системе " + search_date.ToShortDateString() + ".";
                return false;
            }
            err_msg = "";
            return true;
        }
        //-------------
        public bool analyze_for_doubles_and_kvit_warnings(FnsDocRequistes curr_doc, out string warn_msg)
        {
            // Returns false with a warning when the document was registered before (receipts also
            // quote the old and new results). It also returns false when a new receipt carries an
            // error, warning, correction or bad-archive flag, and true otherwise.
            bool res = true;
            warn_msg = "";
            DateTime search_date = DateTime.MinValue;
           
            string fns_search_doc_proc_res = "";
            // Uses fname_hash, doc_type, doc_status and str_proc_res filled by read_file_specs, so
            // that method must run first.
            search_date = _search_fns_file_cr_date_by_hash(curr_doc.fname_hash, Path.GetFileNameWithoutExtension(curr_doc.short_file_name).ToUpper(),out fns_search_doc_proc_res);

           
           
            if ( search_date != DateTime.MinValue)
            {
                res = false;
                if (curr_doc.doc_type == EDocFoivType.DOC_TYPE_440_KVIT_FNS||
                    curr_doc.doc_type == EDocFoivType.DOC_TYPE_440_KVIT_IZVTUB||
                    curr_doc.doc_type == EDocFoivType.DOC_TYPE_311_KVIT_FOIV||
                    curr_doc.doc_type == EDocFoivType.DOC_TYPE_311_KVIT_UV)
                {
                    warn_msg = "Квитанция " + curr_doc.short_file_name + " уже была принята ранее " + search_date.ToShortDateString()
                        + ", с результатом - \"" + fns_search_doc_proc_res + "\", результат новой квитанции - \"" + curr_doc.str_proc_res + "\"";
                }
                else
                    warn_msg = "Документ " + curr_doc.short_file_name + " уже был принят ранее " + search_date.ToShortDateString() + "!";
            }
            else if (curr_doc.doc_type == EDocFoivType.DOC_TYPE_440_KVIT_FNS ||
                curr_doc.doc_type == EDocFoivType.DOC_TYPE_440_KVIT_IZVTUB ||
                curr_doc.doc_type == EDocFoivType.DOC_TYPE_311_KVIT_FOIV ||
                    curr_doc.doc_type == EDocFoivType.DOC_TYPE_311_KVIT_UV)
            {
                // Only receipts are checked for bad flags; plain documents seen for the first time
                // always pass.
                if ((curr_doc.doc_status & CEFnsDocProcStatus.FNS_PROC_STATUS_ERROR) > 0 ||
                    (curr_doc.doc_status & CEFnsDocProcStatus.FNS_PROC_STATUS_WARN) > 0 ||
                    (curr_doc.doc_status & CEFnsDocProcStatus.FSS_PROC_STATUS_CORR) > 0 ||
                    (curr_doc.doc_status & CEFnsDocProcStatus.PFR_PROC_STATUS_CORR) > 0 ||
                    (curr_doc.doc_status & CEFnsDocProcStatus.TK_PROC_STATUS_BAD) > 0)
                {
                    warn_msg = "Принята квитанция " + curr_doc.short_file_name + " с результатом \"" + curr_doc.str_proc_res + "\"";
                    res = false;
                }
            }

            return res;
        }
        //-----------
       
        //-------------
        public bool get_elements_by_root_id(long root_id, out List<RFnsListElem> elems, EDocFoivType _source_doc_type)
        {
            // Lists a root and its descendants. Then every row with emsg_root_id equal to root_id
            // is added. Returns true when a descendant was found or the transport branch ran.
            bool res = false;
            elems = new List<RFnsListElem>();
            NpgsqlDataReader dr = null;
            // Ids of transport and document rows come from one sequence, so the existence test in
            // s_tr_files tells which kind root_id is.
            bool _doc_is_tr_type = check_tran_file_by_id(root_id);
            // For a transport root, or when the source is a UV or IZVTUB notice, the first
            // document of that transport stands in as the root and is built with true as its
            // second argument; otherwise the row with file_id root_id is used.
            if ((_source_doc_type == EDocFoivType.DOC_TYPE_311_KVIT_UV ||
                    _source_doc_type == EDocFoivType.DOC_TYPE_440_KVIT_IZVTUB)
                    || _doc_is_tr_type)
            {
                db_conn.do_exec_query("SELECT * FROM s_fns_files WHERE _tr_file_id = " + root_id.ToString() + " ORDER BY file_id",
                    out dr, true, false);

                if (dr.Read())
                {
                    elems.Add(new RFnsListElem(dr, true, false));
                }
                dr.Close();
                res = true;
            }
            else
            {
                db_conn.do_exec_query("SELECT * FROM s_fns_files WHERE file_id = " + root_id.ToString(),
              out dr, true, false);
                if (dr.Read())
                {
                    elems.Add(new RFnsListElem(dr, false, false));
                }
                dr.Close();


            }
            // The file_id != root_id condition keeps the root row, already added above, from being
            // listed again.
            db_conn.do_exec_query("SELECT * FROM s_fns_files WHERE emsg_root_id = " + root_id.ToString() + " AND file_id != " + root_id.ToString() + " ORDER BY file_id",
                out dr, true, false);

            while (dr.Read())
            {
                elems.Add(new RFnsListElem(dr, false, false));
                res = true;
            }
            dr.Close();
            return res;
        }
        //-------------
        public void check_doc_for_dublies(string input_full_doc_path, out string err_st)
        {
            err_st = "";


        }
        protected bool check_tran_file_by_id(long tr_id)
        {
            // True when tr_id is positive and an s_tr_files row has it. Both register methods draw
            // ids from s_files_file_id_seq, so this tells a transport id from a document id.
            if (tr_id > 0)
                if (db_conn.do_scalar_query("SELECT COUNT(*) FROM s_tr_files WHERE tr_file_id=" + tr_id.ToString(), true, true) > 0)
                    return true;
            return false;
        }
        //--------
        public void check_transp_for_dublies(string input_tr_path, out string err_st)
        {
            err_st = "";
        }
        //---------------------
        protected void _add_status_flag_for_tr_doc(long tr_doc_id, uint add_status,DateTime tran_evt_date_time)
        {
            // ORs add_status into every document of the transport file, and stamps
            // evt_time_arch_check when a time other than MinValue is given.
            List<long> doc_list = new List<long>();
            NpgsqlDataReader dr = null;
            db_conn.do_exec_query("SELECT file_id from s_fns_files where _tr_file_id = " + tr_doc_id.ToString(), out dr, true, false);
            while (dr.Read())
            {
                // Ids are collected and the reader closed before the per-row updates, so no reader
                // is open while the updates run.
                doc_list.Add((int)dr["file_id"]);
            }
            dr.Close();
            for (int i = 0; i < doc_list.Count; i++)
            {
                _add_status_flag_for_doc(doc_list[i], add_status);
                if(tran_evt_date_time != DateTime.MinValue)
                {
                    _set_evt_arch_check_time_by_id(doc_list[i], tran_evt_date_time);
                }
            }
        }

        protected void _set_evt_arch_check_time_by_id(long doc_id,DateTime check_time)
        {
            // Writes the time formatted by sql_utils.DateTime_ToSqlDateStr_auto into
            // evt_time_arch_check of one document.
            db_conn.do_command_query("UPDATE s_fns_files SET evt_time_arch_check=" + sql_utils.DateTime_ToSqlDateStr_auto(check_time,true) +
                " WHERE file_id=" + doc_id.ToString(), true, true);
        }
        //---------------------
        protected void _add_status_flag_for_doc(long doc_id, uint add_status)
        {
            // Read-modify-write of proc_status: read the value, OR add_status into it, write it
            // back. err_doc is true when the row was found; a missing row leaves nothing to
            // update.
            uint proc_status = 0;
            NpgsqlDataReader dr = null;
            db_conn.do_exec_query("SELECT proc_status FROM s_fns_files  WHERE file_id = " + doc_id.ToString(), out dr, true, false);
            bool err_doc = false;
            if (dr.Read())
            {
                // The int column is cast to uint and back without overflow checks, so bit 31
                // survives the round trip.
                proc_status = (uint)(int)dr["proc_status"];
                err_doc = true;
            }
            dr.Close();

            if (err_doc)
            {
                // Bits are only added and never cleared, so flags from later receipts accumulate
                // on the row.
                proc_status |= add_status;
                db_conn.do_command_query("UPDATE s_fns_files SET proc_status=" + ((int)(proc_status)).ToString() + " WHERE file_id = " + doc_id.ToString(), true, false);
            }
        }
        //----------------------
        protected void _set_evt2_by_id(long doc_id, DateTime dt)
        {
            // Sets evt_time2 to dt unless the stored value is already later; MinValue means no
            // date and is ignored.
            if (dt == DateTime.MinValue) return;
            // A count above 0 means the stored time is later, so nothing is written. A NULL stored
            // value makes the > test unknown, so it is not counted and gets overwritten.
            if(db_conn.do_scalar_query("SELECT COUNT(*) AS c1 FROM s_fns_files WHERE file_id =" + doc_id.ToString() + " AND evt_time2 > " + sql_utils.DateTime_ToSqlDateTimeStr(dt, true), true, false)> 0)
            {
                return;
            }
            db_conn.do_command_query("UPDATE s_fns_files SET evt_time2 = " + sql_utils.DateTime_ToSqlDateTimeStr(dt,true) + " WHERE file_id = " + doc_id.ToString(), true, false);
        }
        
        //--------------------------------
        protected void _set_evt_pfr_by_id(long doc_id, DateTime dt)
        {
            // Same keep-the-latest rule as _set_evt2_by_id, applied to evt_time_pfr.
            if (dt == DateTime.MinValue) return;
            if (db_conn.do_scalar_query("SELECT COUNT(*) AS c1 FROM s_fns_files WHERE file_id =" + doc_id.ToString() + " AND evt_time_pfr > " + sql_utils.DateTime_ToSqlDateTimeStr(dt, true), true, false) > 0)
            {
                return;
            }
            db_conn.do_command_query("UPDATE s_fns_files SET evt_time_pfr = " + sql_utils.DateTime_ToSqlDateTimeStr(dt, true) + " WHERE file_id = " + doc_id.ToString(), true, false);
        }
        //----------------------
        protected void _set_evt_fss_by_id(long doc_id, DateTime dt)
        {
            // Same keep-the-latest rule, applied to evt_time_fss.
            if (dt == DateTime.MinValue) return;;
            if (db_conn.do_scalar_query("SELECT COUNT(*) AS c1 FROM s_fns_files WHERE file_id =" + doc_id.ToString() + " AND evt_time_fss > " + sql_utils.DateTime_ToSqlDateTimeStr(dt, true), true, false) > 0)
            {
                return;
            }
            db_conn.do_command_query("UPDATE s_fns_files SET evt_time_fss = " + sql_utils.DateTime_ToSqlDateTimeStr(dt, true) + " WHERE file_id = " + doc_id.ToString(), true, false);
        }
        //------------------
        private EFnsTagDocType _get_doc_tag_by_id(long id)
        {
            // Reads fns_tag_id as a smallint; a NULL value or a missing row gives FNS_TAG_NOT_SET.
            EFnsTagDocType res = EFnsTagDocType.FNS_TAG_NOT_SET;
            NpgsqlDataReader dr = null;
            db_conn.do_exec_query("SELECT fns_tag_id FROM s_fns_files  WHERE file_id = " + id.ToString(), out dr, true, false);

            if (dr.Read())
            {
                if (dr["fns_tag_id"] != DBNull.Value)
                    res = (EFnsTagDocType)(short)dr["fns_tag_id"];
            }
            dr.Close();
            return res;
        }
        //-------------------
        
        //----------------------
        protected void process_doc(FnsDocRequistes doc_req)
        {
            // Propagates a newly registered file's status into related rows. On the 440 volume,
            // incoming PB receipts flag transport documents or the parent, and incoming answers
            // mark the root answered. Outgoing 440 receipts set archive flags on transport
            // documents, and FNS receipts also flag the parent and, by the parent's tag, the root.
            // On the 311 volume, outgoing notices and receipts update transport documents, or the
            // parent and its per-service event time.
            if (volume == EFnsVolumeType.FNS_VOLUME_440)
            {
                // parent_doc_id may hold a transport id when read_file_specs fell back to the
                // transport search; check_tran_file_by_id tells which table it refers to.
                bool doc_is__tr_type = check_tran_file_by_id(doc_req.parent_doc_id);

                if (io_type == EDocIOType.DOC_IN)
                {
                    // Incoming PB receipts: with a transport parent only a PB1 error is recorded,
                    // as TK_PROC_STATUS_BAD on all of its documents; otherwise the receipt's own
                    // flags are ORed into the parent document.
                    if (doc_req.doc_type == EDocFoivType.DOC_TYPE_440_KVIT_PB)
                    {
                        if (doc_is__tr_type)
                        {
                            if ((doc_req.doc_status & CEFnsDocProcStatus.PB1_PROC_STATUS_ERROR) > 0)
                            {
                                uint add_st = CEFnsDocProcStatus.TK_PROC_STATUS_BAD;
                                _add_status_flag_for_tr_doc(doc_req.parent_doc_id, add_st,doc_req.doc_date_time);
                            }
                        }
                        else  if (doc_req.parent_doc_id > 0)
                        {
                            // The parent also gets evt_time2 moved forward to the receipt time.
                            _add_status_flag_for_doc(doc_req.parent_doc_id, doc_req.doc_status);
                            _set_evt2_by_id(doc_req.parent_doc_id, doc_req.doc_date_time);
                        }
                    }
                    // An incoming 440 answer document marks its root as answered.
                    if (doc_req.doc_type == EDocFoivType.DOC_TYPE_440_DOC)
                    {
                        if (doc_req.root_doc_id > 0)
                        {
                            _add_status_flag_for_doc(doc_req.root_doc_id, CEFnsDocProcStatus.KO_PROC_STATUS_ANSWERED);
                        }
                    }
                }
                else
                {


                    // && binds tighter than ||, so this reads as IZVTUB, or KVIT_FNS with a
                    // transport parent.
                    if (doc_req.doc_type == EDocFoivType.DOC_TYPE_440_KVIT_IZVTUB || (doc_is__tr_type) && doc_req.doc_type == EDocFoivType.DOC_TYPE_440_KVIT_FNS)
                    {
                        if (doc_req.parent_doc_id > 0)
                        {
                            if (doc_req.doc_type == EDocFoivType.DOC_TYPE_440_KVIT_FNS)
                            {
                                // FNS receipt flags are translated into archive flags for the
                                // transport documents: OK becomes TK OK and ERROR becomes TK BAD,
                                // always with TK_PROC_STATUS_SET_BY_FNS so the status labels show
                                // FNS as the source.
                                uint add_st = CEFnsDocProcStatus.TK_PROC_STATUS_SET_BY_FNS;
                                if ((doc_req.doc_status & CEFnsDocProcStatus.FNS_PROC_STATUS_OK) > 0)
                                    add_st |= CEFnsDocProcStatus.TK_PROC_STATUS_OK;
                                if ((doc_req.doc_status & CEFnsDocProcStatus.FNS_PROC_STATUS_ERROR) > 0)
                                    add_st |= CEFnsDocProcStatus.TK_PROC_STATUS_BAD;
                                _add_status_flag_for_tr_doc(doc_req.parent_doc_id, add_st, doc_req.doc_date_time);
                            }
                            else
                            {
                                _add_status_flag_for_tr_doc(doc_req.parent_doc_id, doc_req.doc_status, doc_req.doc_date_time);
                            }
                        }
                    }

                    // Runs for every KVIT_FNS receipt, in addition to the transport step above
                    // when that one applied.
                    if (doc_req.doc_type == EDocFoivType.DOC_TYPE_440_KVIT_FNS)
                    {

                        if (doc_req.parent_doc_id > 0)
                        {


                            _add_status_flag_for_doc(doc_req.parent_doc_id, doc_req.doc_status);
                            _set_evt2_by_id(doc_req.parent_doc_id, doc_req.doc_date_time);
                            // Root flags change only when a separate root exists; the parent's
                            // stored tag decides whether the root gets PB-kind or answer-kind
                            // flags.
                            if (doc_req.root_doc_id > 0 && doc_req.parent_doc_id != doc_req.root_doc_id)
                            {
                                EFnsTagDocType parent_doc_tag = _get_doc_tag_by_id(doc_req.parent_doc_id);
                                // A receipt on a PB1 or PB2 receipt sets KO_PROC_STATUS_PB_ERROR
                                // or KO_PROC_STATUS_PB_OK on the root.
                                if (parent_doc_tag == EFnsTagDocType.FNS_TAG_440_PB1 ||
                                    parent_doc_tag == EFnsTagDocType.FNS_TAG_440_PB2)
                                {
                                    if ((doc_req.doc_status & CEFnsDocProcStatus.FNS_PROC_STATUS_ERROR) > 0)
                                        _add_status_flag_for_doc(doc_req.root_doc_id, CEFnsDocProcStatus.KO_PROC_STATUS_PB_ERROR);
                                    if ((doc_req.doc_status & CEFnsDocProcStatus.FNS_PROC_STATUS_OK) > 0)
                                        _add_status_flag_for_doc(doc_req.root_doc_id, CEFnsDocProcStatus.KO_PROC_STATUS_PB_OK);
                                }
                                // A receipt on a BVS/BVD, BDS/BDD, BNS, BOS or BNP answer sets
                                // KO_PROC_STATUS_ANSW_ERR or KO_PROC_STATUS_ANSW_OK on the root.
                                if (parent_doc_tag == EFnsTagDocType.FNS_TAG_440_DOC__BVS_BVD ||
                                    parent_doc_tag == EFnsTagDocType.FNS_TAG_440_DOC__BDS_BDD ||
                                    parent_doc_tag == EFnsTagDocType.FNS_TAG_440_DOC__BNS ||
                                    parent_doc_tag == EFnsTagDocType.FNS_TAG_440_DOC__BOS ||
                                    parent_doc_tag == EFnsTagDocType.FNS_TAG_440_DOC__BNP)
                                {
                                    if ((doc_req.doc_status & CEFnsDocProcStatus.FNS_PROC_STATUS_ERROR) > 0)
                                        _add_status_flag_for_doc(doc_req.root_doc_id, CEFnsDocProcStatus.KO_PROC_STATUS_ANSW_ERR);
                                    if ((doc_req.doc_status & CEFnsDocProcStatus.FNS_PROC_STATUS_OK) > 0)
                                        _add_status_flag_for_doc(doc_req.root_doc_id, CEFnsDocProcStatus.KO_PROC_STATUS_ANSW_OK);
                                }
                            }
                        }

                    }
                }



            }
            // 311 status updates are made only when the direction is not incoming.
            if (volume == EFnsVolumeType.FNS_VOLUME_311 && io_type != EDocIOType.DOC_IN)
            {
                // A UV notice has a transport file as parent, so its flags go to every document of
                // that transport.
                if (doc_req.doc_type == EDocFoivType.DOC_TYPE_311_KVIT_UV)
                {
                    if (doc_req.parent_doc_id > 0)
                    {
                        _add_status_flag_for_tr_doc(doc_req.parent_doc_id, doc_req.doc_status, doc_req.doc_date_time);
                    }
                }
                if (doc_req.doc_type == EDocFoivType.DOC_TYPE_311_KVIT_FOIV)
                {
                    if (doc_req.parent_doc_id > 0)
                    {
                        _add_status_flag_for_doc(doc_req.parent_doc_id, doc_req.doc_status);
                        // The receipt tag picks which event time column moves forward: FNS tags
                        // use evt_time2, FSS and SFR tags use evt_time_fss, and PFR tags use
                        // evt_time_pfr.
                        if (doc_req.doc_tag == EFnsTagDocType.FNS_TAG_311_FNS_ERROR ||
                            doc_req.doc_tag == EFnsTagDocType.FNS_TAG_311_FNS_WARN ||
                            doc_req.doc_tag == EFnsTagDocType.FNS_TAG_311_FNS_OK)
                            _set_evt2_by_id(doc_req.parent_doc_id, doc_req.doc_date_time);


                        if (doc_req.doc_tag == EFnsTagDocType.FNS_TAG_311_FSS_CORR ||
                            doc_req.doc_tag == EFnsTagDocType.FNS_TAG_311_FSS_RECV ||
                            doc_req.doc_tag == EFnsTagDocType.SFR_TAG_311_KVIT_SMEV
                            )
                            _set_evt_fss_by_id(doc_req.parent_doc_id, doc_req.doc_date_time);

                        if (doc_req.doc_tag == EFnsTagDocType.FNS_TAG_311_PFR_RECV ||
                            doc_req.doc_tag == EFnsTagDocType.FNS_TAG_311_PFR_CORR)
                            _set_evt_pfr_by_id(doc_req.parent_doc_id, doc_req.doc_date_time);
                    }
                }
            }
        }
        public void register_doc_file_db(FnsDocRequistes doc_req, DateTime? dt_cr = null,EFns440OptOutEsSorting? out_440_smev_mode = null)
        {
            // Inserts one s_fns_files row for doc_req, then fills optional columns with separate
            // UPDATEs, writes the body into s_fns_files_ext and finally calls process_doc. The new
            // id comes from s_files_file_id_seq and is stored on doc_req before the insert.
            doc_req.set_db_id(db_conn.get_seq_and_incr("s_files_file_id_seq", false));
            // Without transport data the row gets NULL for _tr_file_id and 0 for tr_f_count; a
            // tr_id of 0 also keeps NULL.
            string st_tr_id = "NULL"; string st_file_cnt="0";
            
            if(doc_req.tran_file_data != null)
            {
                if(doc_req.tran_file_data.tr_id != 0)st_tr_id = doc_req.tran_file_data.tr_id.ToString();
                st_file_cnt = doc_req.tran_file_data.file_count.ToString();
            }
            // dt_cr defaults to the current local time.
            if (dt_cr == null) dt_cr = DateTime.Now;
            // The array order maps the directory to :param01 (f_path) and the short name to
            // :param02 (f_short_name). Other values are formatted into the SQL text through
            // sql_utils.
            db_conn.do_command_query_par("INSERT INTO s_fns_files(file_id,is_smev, is_ens, dt_create, f_short_name, f_path, doc_date, str_doc_req, doc_internal_type, " +
                " str_proc_res, " +
                " proc_status, io_type,volume_id, fns_tag_id, emsg_parent_id, emsg_root_id, _tr_file_id, _fname_hash32,tr_f_count, "+
                " f_short_name_root)" +
                "VALUES(" + doc_req.get_db_id().ToString() + "," + doc_req.is_smev.ToString() +","+
                doc_req.is_ens.ToString() + ", " + sql_utils.DateTime_ToSqlDateTimeStr(dt_cr.Value, true) +
                ", :param02 , :param01 , " + sql_utils.DateTime_ToSqlDateTimeStr(doc_req.doc_date_time, true) + "," +
                sql_utils.StrOrNull(doc_req.str_doc_req) + "," + ((int)(doc_req.doc_type)).ToString()
                + "," + sql_utils.StrOrNull(doc_req.str_proc_res)
                + "," + doc_req.doc_status.ToString() + "," + sql_utils.get_bit_str((int)(io_type)) +
                "," + ((int)volume).ToString() + "," + ((int)(doc_req.doc_tag)).ToString() + "," + sql_utils.LongOrNull(doc_req.parent_doc_id,0) +
                "," + sql_utils.LongOrNull(doc_req.root_doc_id,0) + "," + st_tr_id + ", " + doc_req.fname_hash.ToString() + "," + st_file_cnt + ","+
                sql_utils.StrOrNull(doc_req.root_doc_name) +
                ")",new string[] { Path.GetDirectoryName(doc_req.full_file_name), doc_req.short_file_name }, true, false);
            // The reserve path is stored only when one was set.
            if(doc_req._full_reserv_path != "")
            {
                db_conn.do_command_query_par("UPDATE s_fns_files SET f_path_reserv=:param01 WHERE file_id =" + doc_req.get_db_id().ToString(),
                    new string[] { doc_req._full_reserv_path}, true, false);
            }
            

            // es_file_id is stored only when non-empty; find_source_es_doc_id_by_file_id later
            // searches by it.
            if (doc_req.es_str_id != "")
                db_conn.do_command_query_par("UPDATE s_fns_files SET es_file_id=:param01 WHERE file_id =" + doc_req.get_db_id().ToString(), new string[] { doc_req.es_str_id }, true, false);

                // is_kvit_on_arch marks receipts on archives: UV and IZVTUB notices, and KVIT_FNS
                // receipts whose root name starts with afn_ in any case. root_doc_name must be
                // non-null here, as read_file_specs leaves it after a successful parse.
                if(doc_req.doc_type == EDocFoivType.DOC_TYPE_311_KVIT_UV ||
                    doc_req.doc_type== EDocFoivType.DOC_TYPE_440_KVIT_IZVTUB ||
                    (doc_req.doc_type == EDocFoivType.DOC_TYPE_440_KVIT_FNS && doc_req.root_doc_name.ToLower().StartsWith("afn_")))
                {
                    db_conn.do_command_query("UPDATE s_fns_files SET is_kvit_on_arch=true WHERE file_id = " + doc_req.get_db_id().ToString(), true, true);
                }

                // smev_flow_type is stored only for the two SMEV sorting modes; null and the other
                // modes leave the column untouched.
                if (out_440_smev_mode != null)
                {
                    if(out_440_smev_mode == EFns440OptOutEsSorting.FNS_OUT_SMEV_6952_ONLY||
                        out_440_smev_mode == EFns440OptOutEsSorting.FNS_OUT_SMEV_SEL_403)
                    db_conn.do_command_query("UPDATE s_fns_files SET smev_flow_type=" + ((int)(out_440_smev_mode.Value)).ToString() + " WHERE file_id = " + doc_req.get_db_id().ToString(), true, true);
                }

            // The body read by read_file_specs goes into the extension table, keyed by the same
            // file_id.
            if (doc_req.file_data != "")
            {
                

                db_conn.do_command_query_par("INSERT INTO s_fns_files_ext(file_id, body_long) " +
                    "VALUES(" + doc_req.get_db_id().ToString() + ", :param01)", new string[] { doc_req.file_data }, true, false);
            }
            // Transport, attachment and SMEV cache names are written only when non-empty.
            if (doc_req.tran_file_data != null)
            {
                if (doc_req.tran_file_data.short_f_name != "")
                {
                    db_conn.do_command_query_par("UPDATE s_fns_files SET tr_short_name=:param01 WHERE file_id =" + doc_req.get_db_id().ToString(), new string[] { doc_req.tran_file_data.short_f_name }, true, false);
                }

                if (doc_req.tran_file_data.svk_att_f_name != "")
                {
                    db_conn.do_command_query_par("UPDATE s_fns_files SET att_short_name=:param01 WHERE file_id =" + doc_req.get_db_id().ToString(), new string[] { doc_req.tran_file_data.svk_att_f_name }, true, false);
                }
                if (doc_req.tran_file_data.smev_cba_zip_cache_path != "")
                {
                    db_conn.do_command_query_par("UPDATE s_fns_files SET smev_tran_cache_path=:param01 WHERE file_id =" + doc_req.get_db_id().ToString(), new string[] { doc_req.tran_file_data.smev_cba_zip_cache_path }, true, false);
                }


            }




            // Status propagation runs after every write for the new row.
            process_doc(doc_req);


        }
        //-----------------------------------
        public void register_tr_file_db(FnsTranRequisites tran_req)
        {
            // The hash uses the upper-case name without extension, the same form the transport
            // searches compare against.
            int doc_hash = _hash32(Path.GetFileNameWithoutExtension(tran_req.short_f_name).ToUpper());
            // tr_id comes from the same sequence as document ids and is stored on tran_req, so
            // document rows registered next can carry it as _tr_file_id.
            tran_req.tr_id = db_conn.get_seq_and_incr("s_files_file_id_seq", false);

            // New transport rows start with deliv_status 0 and the current local time as
            // crea_time.
            string insert_com = "INSERT INTO s_tr_files(tr_file_id, crea_time, deliv_status, f_short_name, io_type,_fname_hash32)  " +
               "VALUES (" + tran_req.tr_id.ToString() + "," + sql_utils.DateTime_ToSqlDateTimeStr(System.DateTime.Now, true) + ",0,:param01," + ((int)io_type).ToString()
               + "," + doc_hash.ToString() + ")";
            db_conn.do_command_query_par(insert_com, new string[] { tran_req.short_f_name }, true, false);
            // f_path is written only when a reserve path is given; get_backup_arch_dir_by_tr_id
            // reads it back.
            if(tran_req.full_reserv_path != "")
            {
                insert_com = "UPDATE s_tr_files SET f_path = :param01 where tr_file_id=" + tran_req.tr_id.ToString();
                db_conn.do_command_query_par(insert_com, new string[] { tran_req.full_reserv_path },true, false);
            }
        }
        //----------------------------
        public void remove_tran_files(List<long> tran_id_list)
        {
            // Deletes each transport row together with all of its documents, then advances the
            // volume's state sequence once per call.
            for (int i = 0; i < tran_id_list.Count; i++)
            {
                db_conn.do_command_query("DELETE FROM s_tr_files WHERE tr_file_id =" + tran_id_list[i].ToString(), true, false);
                db_conn.do_command_query("DELETE FROM s_fns_files WHERE _tr_file_id =" + tran_id_list[i].ToString(), true, false);
            }

            // The sequence value is drawn and discarded; only the advance is needed.
            if (volume == EFnsVolumeType.FNS_VOLUME_311)
            {
                db_conn.get_seq_and_incr("fns311_state_seq", false);
            }
            else if (volume == EFnsVolumeType.FNS_VOLUME_440)
            {
                db_conn.get_seq_and_incr("fns440_state_seq", false);
            }
        }
        //---------------------------
        public void remove_msg_files(List<long> msg_id_list, bool adjust_tr_f_count = true)
        {
            // Deletes each document and remembers the transport ids the deleted documents belonged
            // to, then revisits each of those transports.
            NpgsqlDataReader dr = null;
            List<long> doc_tran_ids = new List<long>();
            for (int i = 0; i < msg_id_list.Count; i++)
            {
                // Only documents linked to a transport contribute an id.
                db_conn.do_exec_query("SELECT _tr_file_id FROM s_fns_files WHERE file_id = " + msg_id_list[i].ToString() + " AND _tr_file_id IS NOT NULL", out dr, true, false);
                if (dr.Read())
                {
                    long tr_id = (int)dr["_tr_file_id"];
                    // Contains keeps each transport id once, even when several deleted documents
                    // shared it.
                    if (!doc_tran_ids.Contains(tr_id)) doc_tran_ids.Add(tr_id);
                }
                dr.Close();

                db_conn.do_command_query("DELETE FROM s_fns_files WHERE file_id = " + msg_id_list[i].ToString(), true, false);
            }

            for (int i = 0; i < doc_tran_ids.Count; i++)
            {
                // The remaining document count is taken after all deletions above have run.
                long final_doc_count = db_conn.do_scalar_query("SELECT COUNT(*) as c1 FROM s_fns_files WHERE _tr_file_id = " + doc_tran_ids[i].ToString(), true, false);
                // With remaining documents and adjust_tr_f_count true, tr_f_count on those
                // documents is set to the new count. Otherwise, including when no documents
                // remain, the s_tr_files row is deleted.
                if (final_doc_count > 0 & adjust_tr_f_count)
                {
                    db_conn.do_command_query("UPDATE s_fns_files SET tr_f_count=" + final_doc_count.ToString() + " WHERE _tr_file_id = " + doc_tran_ids[i].ToString(), true, false);
                }
                else
                {
                    db_conn.do_command_query("DELETE FROM s_tr_files WHERE tr_file_id =" + doc_tran_ids[i].ToString(), true, false);
                }
            }

            // As in remove_tran_files, the volume's state sequence is advanced once per call.
            if (volume == EFnsVolumeType.FNS_VOLUME_311)
            {
                db_conn.get_seq_and_incr("fns311_state_seq", false);
            }
            else if (volume == EFnsVolumeType.FNS_VOLUME_440)
            {
                db_conn.get_seq_and_incr("fns440_state_seq", false);
            }
        }
        //--------------------------------------
        static public DateTime read_doc_date_uvnpdus(string file_name)
        {
            // Takes the eight characters before the last underscore as the date. It falls back to
            // today's local date when the underscore is at index 19 or earlier, or when the parse
            // gives MinValue. Example: an underscore at index 30 reads the characters at 22 to 29.
            DateTime err_date = DateTime.Now.Date;
           
            // An underscore index above 19 guarantees at least eight characters before it.
            if (file_name.LastIndexOf('_') > 19)
            {
                int underline_pos = file_name.LastIndexOf('_');
                err_date = xml_utils.read_date_time_type4(file_name.Substring(underline_pos - 8, 8));

                if(err_date == DateTime.MinValue)err_date = DateTime.Now.Date;
            }
            return err_date;

        }
        //--------------------------------
        public void read_file_specs(FnsDocRequistes doc_req, bool not_use_db, bool advise_311_sbc_to_bn, EFns440OptInArchSorting? in_440_smev_mode, EFns440OptOutEsSorting? out_440_smev_mode = null)
        {
            // Fills doc_req from the file name and, for receipts and notices, from the XML
            // content: type, tag, label, date, status and SMEV/ENS flags. It then sets the hash,
            // parent and root ids, root name and date, number and body. A non-empty
            // input_check_error stops the later steps, and not_use_db skips the id lookups.
            string full_f_name = doc_req.full_file_name;

            // short_file_name keeps the extension and original case; f_name is upper case without
            // extension and drives all matching.
            doc_req.short_file_name = Path.GetFileName(full_f_name);
            string f_name = Path.GetFileNameWithoutExtension(full_f_name).ToUpper();
            if (volume == EFnsVolumeType.FNS_VOLUME_311)
            {
                // Names under three characters are rejected before any prefix is taken.
                if (f_name.Length < 3)
                {
                    doc_req.input_check_error = "Имя файла не удовлетворяет входным критериям обработки";
                    return;
                }
                string f_name_pref = f_name.Substring(0, 3);
                string f_name_4_pref = "";
                string f_name_7_pref = "";
                // The four- and seven-character prefixes stay "" for shorter names, so their tests
                // simply fail.
                if (f_name.Length >= 4) f_name_4_pref = f_name.Substring(0, 4);
                if (f_name.Length > 7) f_name_7_pref = f_name.Substring(0, 7).ToUpper();
                //-------------------------------------------------------------
                if (f_name_pref == "UVC" || f_name_pref == "UVD" ||
                    f_name_4_pref == "UVAN" || f_name_4_pref == "UVBN" || f_name_4_pref == "UVEN")
                {

                    // UV notices are checked before the S-prefixed document and receipt names; the
                    // date, status and text come from read_dt_uvanbn.
                    doc_req.doc_type = EDocFoivType.DOC_TYPE_311_KVIT_UV;
                    doc_req.doc_tag = EFnsTagDocType.FNS_TAG_311_UV;
                    doc_req.doc_date_time = read_dt_uvanbn(full_f_name, out doc_req.input_check_error, out doc_req.str_proc_res, out doc_req.doc_status);
                    // Only an exact TK_PROC_STATUS_OK counts as accepted; a failed read leaves 0
                    // and gets the not-accepted label.
                    if (doc_req.doc_status == CEFnsDocProcStatus.TK_PROC_STATUS_OK)
                    {
                        doc_req.str_doc_req = "Увед.о принятии тр.архива";
                    }
                    else
                    {
                        doc_req.str_doc_req = "Увед.о НЕпринятии тр.архива";
                    }


                }
                //-------------------------------------------------------------
                else if (f_name_pref == "SBC")
                {
                    // 311 documents have no date yet at this point; it is read after the prefix
                    // chain.
                    doc_req.doc_type = EDocFoivType.DOC_TYPE_311_DOC;
                    doc_req.doc_tag = EFnsTagDocType.FNS_TAG_311_DOC_JUR;
                    doc_req.str_doc_req = "ЮР:";
                    // advise_311_sbc_to_bn moves SBC documents to the PHIZ tag with a starred
                    // label.
                    if (advise_311_sbc_to_bn)
                    {
                        doc_req.doc_tag = EFnsTagDocType.FNS_TAG_311_DOC_PHIZ;
                        doc_req.str_doc_req = "ФИЗ*:";
                    }
                }
                //-------------------------------------------------------------
                else if (f_name_pref == "SFC")
                {
                    doc_req.doc_tag = EFnsTagDocType.FNS_TAG_311_DOC_PHIZ;
                    doc_req.doc_type = EDocFoivType.DOC_TYPE_311_DOC;
                    doc_req.str_doc_req = "ФИЗ:";
                }
                //-------------------------------------------------------------
                else if (f_name_pref == "SED")
                {
                    doc_req.doc_tag = EFnsTagDocType.FNS_TAG_311_DOC_ESP;
                    doc_req.doc_type = EDocFoivType.DOC_TYPE_311_DOC;
                    doc_req.str_doc_req = "ЭСП:";
                }
                //-------------------------------------------------------------
                else if (f_name_pref == "SKD")
                {
                    doc_req.doc_tag = EFnsTagDocType.FNS_TAG_311_DOC_KESP;
                    doc_req.doc_type = EDocFoivType.DOC_TYPE_311_DOC;
                    doc_req.str_doc_req = "КЭСП:";
                }
                //================================
                else if (f_name_pref.ToUpper() == "FRS")
                {
                    // FRS documents get their id and date from the XML through read_sfr_es_id
                    // further below.
                    doc_req.doc_tag = EFnsTagDocType.SFR_TAG_311_DOC_SMEV;
                    doc_req.doc_type = EDocFoivType.DOC_TYPE_311_DOC;
                    doc_req.str_doc_req = "СФР: ";
                }
                //----------------------
                else if (f_name_7_pref == "SFRKVIT")
                {
                    // SFR receipts fill the reference id used later to find their parent by
                    // es_file_id instead of by name.
                    doc_req.doc_tag = EFnsTagDocType.SFR_TAG_311_KVIT_SMEV;
                    doc_req.doc_type = EDocFoivType.DOC_TYPE_311_KVIT_FOIV;
                    doc_req.str_doc_req = "СФР квит: ";
                    doc_req.doc_date_time = read_dt_kvit_sfr_311(full_f_name, out doc_req.input_check_error, out doc_req.str_proc_res, 
                        out doc_req.doc_status, out doc_req.es_ref_str_id, out doc_req.es_str_id);
                }
                else
                {
                    // Any other name is a receipt only if it starts with SF, SB, SE or SK and its
                    // third character is F, E, K, P, N, R or T; every other name is rejected.
                    if (f_name_pref.Substring(0, 2) == "SF" ||
                        f_name_pref.Substring(0, 2) == "SB" ||
                        f_name_pref.Substring(0, 2) == "SE" ||
                        f_name_pref.Substring(0, 2) == "SK")
                    {
                        if (f_name_pref[2] == 'F' ||
                            f_name_pref[2] == 'E' ||
                            f_name_pref[2] == 'K' ||
                            f_name_pref[2] == 'P' ||
                            f_name_pref[2] == 'N' ||
                            f_name_pref[2] == 'R' ||
                            f_name_pref[2] == 'T'
                            )
                        {
                            // The third character alone picks the tag and label, and
                            // read_dt_kvit_311 reads the date and result from the file.
                            doc_req.doc_type = EDocFoivType.DOC_TYPE_311_KVIT_FOIV;

                            if (f_name_pref[2] == 'F') { doc_req.doc_tag = EFnsTagDocType.FNS_TAG_311_FNS_OK; doc_req.str_doc_req = "Квит.о принятии ФНС"; }
                            if (f_name_pref[2] == 'E') { doc_req.doc_tag = EFnsTagDocType.FNS_TAG_311_FNS_ERROR; doc_req.str_doc_req = "Квит.о НЕпринят ФНС"; }
                            if (f_name_pref[2] == 'K') { doc_req.doc_tag = EFnsTagDocType.FNS_TAG_311_FNS_WARN; doc_req.str_doc_req = "Изв.о принят ошибки ФНС"; }

                            if (f_name_pref[2] == 'P') { doc_req.doc_tag = EFnsTagDocType.FNS_TAG_311_PFR_RECV; doc_req.str_doc_req = "Квит.о получении ПФР"; }
                            if (f_name_pref[2] == 'N') { doc_req.doc_tag = EFnsTagDocType.FNS_TAG_311_PFR_CORR; doc_req.str_doc_req = "Изв.о корректиров.ПФР"; }

                            if (f_name_pref[2] == 'R') { doc_req.doc_tag = EFnsTagDocType.FNS_TAG_311_FSS_RECV; doc_req.str_doc_req = "Квит.о получении СФР"; }
                            if (f_name_pref[2] == 'T') { doc_req.doc_tag = EFnsTagDocType.FNS_TAG_311_FSS_CORR; doc_req.str_doc_req = "Изв.о корректиров.СФР"; }
                            doc_req.doc_date_time = read_dt_kvit_311(full_f_name, out doc_req.input_check_error, out doc_req.str_proc_res, out doc_req.doc_status);
                        }
                        else
                        {
                            doc_req.input_check_error = "Имя файла не удовлетворяет условиям обработки";
                            return;
                        }
                    }
                    else
                    {
                        doc_req.input_check_error = "Имя файла не удовлетворяет условиям обработки";
                        return;
                    }

                }

                // 311 documents take their date from the name with offset 17, except SFR SMEV
                // documents, whose id and date are read from the XML.
                if (doc_req.doc_type == EDocFoivType.DOC_TYPE_311_DOC && doc_req.input_check_error == "")
                {
                    if (doc_req.doc_tag == EFnsTagDocType.SFR_TAG_311_DOC_SMEV)
                    {
                        read_sfr_es_id(full_f_name, out doc_req.input_check_error, out doc_req.es_str_id,
                            out doc_req.doc_date_time);
                        if (doc_req.input_check_error != "") return;
                    }
                    else
                    {
                        doc_req.doc_date_time = FnsDbFactory.get_date_from_yyyymmdd(f_name, 17);
                    }


                }

                // A MinValue date is an error for every 311 type, even when an earlier reader
                // reported nothing.
                if (doc_req.doc_date_time == DateTime.MinValue)
                {
                    doc_req.input_check_error = "Не удалось прочитать дату документа";
                    return;
                }
            }
            else if (volume == EFnsVolumeType.FNS_VOLUME_440)
            {
                // Set by the branches whose date is read only after the prefix chain, with offset
                // 16.
                bool date_by_ns_chet = false;
                if (f_name.Length < 3)
                {
                    doc_req.input_check_error = "Имя файла не удовлетворяет входным критериям обработки";
                    return;
                }
                string f_name_pref = f_name.Substring(0, 3);
                string f_name_6_pref = "";
                // The six-character prefix stays "" for shorter names, so the KWTFCB and IZVTUB
                // tests fail for them.
                if (f_name.Length >= 6) f_name_6_pref = f_name.Substring(0, 6);

                // ON_UVNPDUS is tested before the three-character prefixes, and its date comes
                // from the text before the last underscore.
                if(f_name.StartsWith("ON_UVNPDUS"))
                {
                    doc_req.doc_type = EDocFoivType.DOC_TYPE_440_DOC;
                    doc_req.doc_tag = EFnsTagDocType.FNS_TAG_440_DOC__UVNPDUS;
                    doc_req.doc_date_time = read_doc_date_uvnpdus(f_name);
                    doc_req.str_doc_req = "ON_UVNPDUS";
                }
               else if (f_name_6_pref == "KWTFCB")
                {
                    // KWTFCB receipts get their date, result text, flag and queue date from
                    // read_dt_kwtfcb.
                    doc_req.doc_type = EDocFoivType.DOC_TYPE_440_KVIT_FNS;
                    doc_req.doc_tag = EFnsTagDocType.FNS_TAG_440_KWTFCB;
                    doc_req.doc_date_time = read_dt_kwtfcb(full_f_name, out doc_req.input_check_error, out doc_req.str_proc_res, out doc_req.doc_status,out doc_req.smev_q_date);
                    // The accepted label requires exactly FNS_PROC_STATUS_OK; an error flag or 0
                    // gives the not-accepted label.
                    if (doc_req.doc_status == CEFnsDocProcStatus.FNS_PROC_STATUS_OK)
                    {
                        doc_req.str_doc_req = "Квит.о принят ФНС";
                    }
                    else
                    {
                        doc_req.str_doc_req = "Квит.о НЕпринятии ФНС";
                    }
                }
                else if (f_name_6_pref == "IZVTUB")
                {
                    // IZVTUB notices answer transport files; their flags are applied to transport
                    // documents in process_doc.
                    doc_req.doc_type = EDocFoivType.DOC_TYPE_440_KVIT_IZVTUB;
                    doc_req.doc_tag = EFnsTagDocType.FNS_TAG_440_IZVTUB;
                    doc_req.doc_date_time = read_dt_izvtub(full_f_name, out doc_req.input_check_error, out doc_req.str_proc_res, out doc_req.doc_status);
                    if (doc_req.doc_status == CEFnsDocProcStatus.TK_PROC_STATUS_OK)
                    {
                        doc_req.str_doc_req = "Увед.о принятии тр.архива";
                    }
                    else
                    {
                        doc_req.str_doc_req = "Увед.о НЕпринятии тр.архива";
                    }

                }
                else if (f_name_pref == "BZ1")
                {
                    doc_req.doc_type = EDocFoivType.DOC_TYPE_440_BZ1;
                    doc_req.doc_tag = EFnsTagDocType.FNS_TAG_440_BZ1;
                    // BZ1 dates are read with the right-hand variant and 8, the other notification
                    // prefixes with 9 or 15.
                    doc_req.doc_date_time = get_date_from_yyyymmdd_right(f_name, 8);
                }
                else if (f_name_pref == "BUB")
                {
                    doc_req.doc_type = EDocFoivType.DOC_TYPE_440_NOTIFICATION;
                    doc_req.doc_tag = EFnsTagDocType.FNS_TAG_440_NOT__BUB;
                    doc_req.doc_date_time = get_date_from_yyyymmdd(f_name, 9);
                }
                else if (f_name_pref == "UBP")
                {
                    doc_req.doc_type = EDocFoivType.DOC_TYPE_440_NOTIFICATION;
                    doc_req.doc_tag = EFnsTagDocType.FNS_TAG_440_NOT__UBP;
                    doc_req.doc_date_time = get_date_from_yyyymmdd(f_name, 9);
                }

                else if (f_name_pref == "PB1" || f_name_pref == "PB2")
                {
                    doc_req.doc_type = EDocFoivType.DOC_TYPE_440_KVIT_PB;

                    // Third character '1' gives the PB1 tag; PB2 gets the PB2 tag.
                    if (f_name_pref[2] == '1') doc_req.doc_tag = EFnsTagDocType.FNS_TAG_440_PB1;
                    else doc_req.doc_tag = EFnsTagDocType.FNS_TAG_440_PB2;
                    doc_req.doc_date_time = read_dt_pb12(full_f_name, out doc_req.input_check_error, out doc_req.str_proc_res, out doc_req.doc_status,out doc_req.smev_q_date);

                }
                else if (f_name_pref == FnsWorkFlow.Fns440TagTypeToPrefixStr(EFnsTagDocType.FNS_TAG_440_NOT__BUV))
                {
                    // The prefixes compared in these branches come from
                    // FnsWorkFlow.Fns440TagTypeToPrefixStr, so the matched text is defined there.
                    doc_req.doc_type = EDocFoivType.DOC_TYPE_440_NOTIFICATION;
                    doc_req.doc_tag = EFnsTagDocType.FNS_TAG_440_NOT__BUV;
                    doc_req.doc_date_time = get_date_from_yyyymmdd_right(f_name, 15);
                }
                else if (f_name_pref == FnsWorkFlow.Fns440TagTypeToPrefixStr(EFnsTagDocType.FNS_TAG_440_NOT__DSB))
                {
                    doc_req.doc_type = EDocFoivType.DOC_TYPE_440_NOTIFICATION;
                    doc_req.doc_tag = EFnsTagDocType.FNS_TAG_440_NOT__DSB;
                    doc_req.doc_date_time = get_date_from_yyyymmdd_right(f_name, 15);
                }

                else if (f_name_pref == "BVS" || f_name_pref == "BVD")
                {
                    doc_req.doc_tag = EFnsTagDocType.FNS_TAG_440_DOC__BVS_BVD;
                    doc_req.doc_type = EDocFoivType.DOC_TYPE_440_DOC;
                    // BVS/BVD and BDS/BDD names share the offset-37 date rule.
                    doc_req.doc_date_time = get_date_from_BVS_BVD(f_name);
                }

                else if (f_name_pref == "BDS" || f_name_pref == "BDD")
                {
                    doc_req.doc_tag = EFnsTagDocType.FNS_TAG_440_DOC__BDS_BDD;
                    doc_req.doc_type = EDocFoivType.DOC_TYPE_440_DOC;
                    doc_req.doc_date_time = get_date_from_BVS_BVD(f_name);
                }

                else if (f_name_pref == FnsWorkFlow.Fns440TagTypeToPrefixStr(EFnsTagDocType.FNS_TAG_440_DOC__UKO))
                {
                    // Tags in this group only set the flag here; their date is read after the
                    // chain.
                    date_by_ns_chet = true;
                    doc_req.doc_tag = EFnsTagDocType.FNS_TAG_440_DOC__UKO;
                    doc_req.doc_type = EDocFoivType.DOC_TYPE_440_DOC;
                }
                else if (f_name_pref == FnsWorkFlow.Fns440TagTypeToPrefixStr(EFnsTagDocType.FNS_TAG_440_DOC__UNO))
                {
                    date_by_ns_chet = true;
                    doc_req.doc_tag = EFnsTagDocType.FNS_TAG_440_DOC__UNO;
                    doc_req.doc_type = EDocFoivType.DOC_TYPE_440_DOC;
                }
                else if (f_name_pref == FnsWorkFlow.Fns440TagTypeToPrefixStr(EFnsTagDocType.FNS_TAG_440_DOC__UPO))
                {
                    date_by_ns_chet = true;
                    doc_req.doc_tag = EFnsTagDocType.FNS_TAG_440_DOC__UPO;
                    doc_req.doc_type = EDocFoivType.DOC_TYPE_440_DOC;
                }
                else if (f_name_pref == FnsWorkFlow.Fns440TagTypeToPrefixStr(EFnsTagDocType.FNS_TAG_440_DOC__UPD))
                {
                    date_by_ns_chet = true;
                    doc_req.doc_tag = EFnsTagDocType.FNS_TAG_440_DOC__UPD;
                    doc_req.doc_type = EDocFoivType.DOC_TYPE_440_DOC;
                }
                else if (f_name_pref == FnsWorkFlow.Fns440TagTypeToPrefixStr(EFnsTagDocType.FNS_TAG_440_DOC__UPN))
                {
                    date_by_ns_chet = true;
                    doc_req.doc_tag = EFnsTagDocType.FNS_TAG_440_DOC__UPN;
                    doc_req.doc_type = EDocFoivType.DOC_TYPE_440_DOC;
                }
                else if (f_name_pref == FnsWorkFlow.Fns440TagTypeToPrefixStr(EFnsTagDocType.FNS_TAG_440_DOC__UDO))
                {
                    date_by_ns_chet = true;
                    doc_req.doc_tag = EFnsTagDocType.FNS_TAG_440_DOC__UDO;
                    doc_req.doc_type = EDocFoivType.DOC_TYPE_440_DOC;
                }
                else if (f_name_pref == FnsWorkFlow.Fns440TagTypeToPrefixStr(EFnsTagDocType.FNS_TAG_440_DOC__UPM))
                {
                    date_by_ns_chet = true;
                    doc_req.doc_tag = EFnsTagDocType.FNS_TAG_440_DOC__UPM;
                    doc_req.doc_type = EDocFoivType.DOC_TYPE_440_DOC;
                }
                else if (f_name_pref == FnsWorkFlow.Fns440TagTypeToPrefixStr(EFnsTagDocType.FNS_TAG_440_DOC__UPV))
                {
                    date_by_ns_chet = true;
                    doc_req.doc_tag = EFnsTagDocType.FNS_TAG_440_DOC__UPV;
                    doc_req.doc_type = EDocFoivType.DOC_TYPE_440_DOC;
                }
                else if (f_name_pref == FnsWorkFlow.Fns440TagTypeToPrefixStr(EFnsTagDocType.FNS_TAG_440_DOC__TRB))
                {
                    date_by_ns_chet = true;
                    doc_req.doc_tag = EFnsTagDocType.FNS_TAG_440_DOC__TRB;
                    doc_req.doc_type = EDocFoivType.DOC_TYPE_440_DOC;
                }
                else if (f_name_pref == FnsWorkFlow.Fns440TagTypeToPrefixStr(EFnsTagDocType.FNS_TAG_440_DOC__TRG))
                {
                    date_by_ns_chet = true;
                    doc_req.doc_tag = EFnsTagDocType.FNS_TAG_440_DOC__TRG;
                    doc_req.doc_type = EDocFoivType.DOC_TYPE_440_DOC;
                }
                else if (f_name_pref == FnsWorkFlow.Fns440TagTypeToPrefixStr(EFnsTagDocType.FNS_TAG_440_DOC__RPS))
                {
                    date_by_ns_chet = true;
                    doc_req.doc_tag = EFnsTagDocType.FNS_TAG_440_DOC__RPS;
                    doc_req.doc_type = EDocFoivType.DOC_TYPE_440_DOC;
                }
                else if (f_name_pref == FnsWorkFlow.Fns440TagTypeToPrefixStr(EFnsTagDocType.FNS_TAG_440_DOC__RPO))
                {
                    date_by_ns_chet = true;
                    doc_req.doc_tag = EFnsTagDocType.FNS_TAG_440_DOC__RPO;
                    doc_req.doc_type = EDocFoivType.DOC_TYPE_440_DOC;
                }
                else if (f_name_pref == FnsWorkFlow.Fns440TagTypeToPrefixStr(EFnsTagDocType.FNS_TAG_440_DOC__ZSN))
                {
                    date_by_ns_chet = true;
                    doc_req.doc_tag = EFnsTagDocType.FNS_TAG_440_DOC__ZSN;
                    doc_req.doc_type = EDocFoivType.DOC_TYPE_440_DOC;
                }
                else if (f_name_pref == FnsWorkFlow.Fns440TagTypeToPrefixStr(EFnsTagDocType.FNS_TAG_440_DOC__ZSO))
                {
                    date_by_ns_chet = true;
                    doc_req.doc_tag = EFnsTagDocType.FNS_TAG_440_DOC__ZSO;
                    doc_req.doc_type = EDocFoivType.DOC_TYPE_440_DOC;
                }
                else if (f_name_pref == FnsWorkFlow.Fns440TagTypeToPrefixStr(EFnsTagDocType.FNS_TAG_440_DOC__ZSV))
                {
                    date_by_ns_chet = true;
                    doc_req.doc_tag = EFnsTagDocType.FNS_TAG_440_DOC__ZSV;
                    doc_req.doc_type = EDocFoivType.DOC_TYPE_440_DOC;
                }
                else if (f_name_pref == FnsWorkFlow.Fns440TagTypeToPrefixStr(EFnsTagDocType.FNS_TAG_440_DOC__ZSD))
                {
                    date_by_ns_chet = true;
                    doc_req.doc_tag = EFnsTagDocType.FNS_TAG_440_DOC__ZSD;
                    doc_req.doc_type = EDocFoivType.DOC_TYPE_440_DOC;
                }
                else if (f_name_pref == FnsWorkFlow.Fns440TagTypeToPrefixStr(EFnsTagDocType.FNS_TAG_440_DOC__ROO))
                {
                    date_by_ns_chet = true;
                    doc_req.doc_tag = EFnsTagDocType.FNS_TAG_440_DOC__ROO;
                    doc_req.doc_type = EDocFoivType.DOC_TYPE_440_DOC;
                }
                else if (f_name_pref == FnsWorkFlow.Fns440TagTypeToPrefixStr(EFnsTagDocType.FNS_TAG_440_DOC__PNO))
                {
                    date_by_ns_chet = true;
                    doc_req.doc_tag = EFnsTagDocType.FNS_TAG_440_DOC__PNO;
                    doc_req.doc_type = EDocFoivType.DOC_TYPE_440_DOC;
                }
                else if (f_name_pref == FnsWorkFlow.Fns440TagTypeToPrefixStr(EFnsTagDocType.FNS_TAG_440_DOC__PPD))
                {
                    date_by_ns_chet = true;
                    doc_req.doc_tag = EFnsTagDocType.FNS_TAG_440_DOC__PPD;
                    doc_req.doc_type = EDocFoivType.DOC_TYPE_440_DOC;
                }
                else if (f_name_pref == FnsWorkFlow.Fns440TagTypeToPrefixStr(EFnsTagDocType.FNS_TAG_440_DOC__PKO))
                {
                    date_by_ns_chet = true;
                    doc_req.doc_tag = EFnsTagDocType.FNS_TAG_440_DOC__PKO;
                    doc_req.doc_type = EDocFoivType.DOC_TYPE_440_DOC;
                }
                else if (f_name_pref == FnsWorkFlow.Fns440TagTypeToPrefixStr(EFnsTagDocType.FNS_TAG_440_DOC__APN))
                {
                    date_by_ns_chet = true;
                    doc_req.doc_tag = EFnsTagDocType.FNS_TAG_440_DOC__APN;
                    doc_req.doc_type = EDocFoivType.DOC_TYPE_440_DOC;
                }
                else if (f_name_pref == FnsWorkFlow.Fns440TagTypeToPrefixStr(EFnsTagDocType.FNS_TAG_440_DOC__APO))
                {
                    date_by_ns_chet = true;
                    doc_req.doc_tag = EFnsTagDocType.FNS_TAG_440_DOC__APO;
                    doc_req.doc_type = EDocFoivType.DOC_TYPE_440_DOC;
                }
                else if (f_name_pref == FnsWorkFlow.Fns440TagTypeToPrefixStr(EFnsTagDocType.FNS_TAG_440_DOC__APZ))
                {
                    date_by_ns_chet = true;
                    doc_req.doc_tag = EFnsTagDocType.FNS_TAG_440_DOC__APZ;
                    doc_req.doc_type = EDocFoivType.DOC_TYPE_440_DOC;
                }
                else if (f_name_pref == FnsWorkFlow.Fns440TagTypeToPrefixStr(EFnsTagDocType.FNS_TAG_440_DOC__PPM))
                {
                    date_by_ns_chet = true;
                    doc_req.doc_tag = EFnsTagDocType.FNS_TAG_440_DOC__PPM;
                    doc_req.doc_type = EDocFoivType.DOC_TYPE_440_DOC;
                }
                else if (f_name_pref == FnsWorkFlow.Fns440TagTypeToPrefixStr(EFnsTagDocType.FNS_TAG_440_DOC__PPV))
                {
                    date_by_ns_chet = true;
                    doc_req.doc_tag = EFnsTagDocType.FNS_TAG_440_DOC__PPV;
                    doc_req.doc_type = EDocFoivType.DOC_TYPE_440_DOC;
                }
                else if (f_name_pref == FnsWorkFlow.Fns440TagTypeToPrefixStr(EFnsTagDocType.FNS_TAG_440_DOC__BNS))
                {
                    doc_req.doc_tag = EFnsTagDocType.FNS_TAG_440_DOC__BNS;
                    doc_req.doc_type = EDocFoivType.DOC_TYPE_440_DOC;
                    // BNS, BOS and BNP read their date directly with offset 37.
                    doc_req.doc_date_time = get_date_from_yyyymmdd(f_name, 37);
                }
                else if (f_name_pref == FnsWorkFlow.Fns440TagTypeToPrefixStr(EFnsTagDocType.FNS_TAG_440_DOC__BOS))
                {
                    doc_req.doc_tag = EFnsTagDocType.FNS_TAG_440_DOC__BOS;
                    doc_req.doc_type = EDocFoivType.DOC_TYPE_440_DOC;
                    doc_req.doc_date_time = get_date_from_yyyymmdd(f_name, 37);
                }
                else if (f_name_pref == FnsWorkFlow.Fns440TagTypeToPrefixStr(EFnsTagDocType.FNS_TAG_440_DOC__BNP))
                {

                    doc_req.doc_date_time = get_date_from_yyyymmdd(f_name, 37);
                    doc_req.doc_tag = EFnsTagDocType.FNS_TAG_440_DOC__BNP;
                    doc_req.doc_type = EDocFoivType.DOC_TYPE_440_DOC;
                }
                else
                {
                    // An unknown prefix sets the error; the label and flag steps below still run,
                    // but the database lookups are skipped.
                    doc_req.input_check_error = "Имя файла не удовлетворяет входным критериям обработки";
                }

                // KWTFCB and IZVTUB receipts keep their result-based label; all other types get
                // the tag's filter label, which also replaces the ON_UVNPDUS text set above.
                if ((doc_req.doc_type != EDocFoivType.DOC_TYPE_440_KVIT_FNS)
                    && (doc_req.doc_type != EDocFoivType.DOC_TYPE_440_KVIT_IZVTUB))
                {
                    doc_req.str_doc_req = FnsWorkFlow.FnsDocTypeToFilterStr(doc_req.doc_tag);
                }

                // The date for the flagged tags is read here; MinValue becomes an error.
                if (date_by_ns_chet)
                {
                    doc_req.doc_date_time = get_date_from_yyyymmdd(f_name, 16);
                    if (doc_req.doc_date_time == DateTime.MinValue) doc_req.input_check_error = "Не удалось прочитать дату документа";
                }

                if(io_type == EDocIOType.DOC_IN)
                {


                    // For incoming files, SEL_403 sets both flags and 6952_ONLY sets only SMEV;
                    // otherwise the name decides, and a SMEV file is always marked ENS too.
                    if(out_440_smev_mode == EFns440OptOutEsSorting.FNS_OUT_SMEV_SEL_403)
                    {
                        doc_req.is_ens = true;
                        doc_req.is_smev = true;
                    }
                    else if (out_440_smev_mode == EFns440OptOutEsSorting.FNS_OUT_SMEV_6952_ONLY)
                    {
                        doc_req.is_smev = true;
                        doc_req.is_ens = false;
                    }
                    else
                    {
                        doc_req.is_ens = is_es_fname_ens_svk_type(f_name, io_type, out_440_smev_mode);
                        doc_req.is_smev = is_es_fname_smev_type(f_name, io_type, out_440_smev_mode);
                        if (doc_req.is_smev) doc_req.is_ens = true;
                    }
                }
            }

            bool err_parent_doc = false;
            if (doc_req.input_check_error == "")
            {
                // The hash uses the upper-case name without extension, the same form used by every
                // hash search above.
                doc_req.fname_hash = _hash32(f_name);
                if (!not_use_db)
                {
                    // UV and IZVTUB notices answer transport files, so parent and root are the
                    // same s_tr_files id.
                    if (doc_req.doc_type == EDocFoivType.DOC_TYPE_311_KVIT_UV ||
                        doc_req.doc_type == EDocFoivType.DOC_TYPE_440_KVIT_IZVTUB)
                    {
                        doc_req.parent_doc_id = get_fns_transp_parent_doc_id(f_name, out doc_req._err_parent_doc_id);
                        doc_req.root_doc_id = doc_req.parent_doc_id;
                    }
                    else if(doc_req.doc_tag != EFnsTagDocType.SFR_TAG_311_KVIT_SMEV)
                    {
                        // Other files look up their parent and root documents in s_fns_files by
                        // rebuilt name.
                        doc_req.parent_doc_id = get_fns_parent_doc_id(f_name, out doc_req._err_parent_doc_id);
                        doc_req.root_doc_id = get_fns_root_doc_id(f_name, out doc_req._err_root_doc_id);
                        // When both lookups missed for an FNS or PB receipt, its parent is
                        // searched among transport files instead, and the same id becomes the
                        // root.
                        if ((doc_req.doc_type == EDocFoivType.DOC_TYPE_440_KVIT_FNS ||
                            doc_req.doc_type == EDocFoivType.DOC_TYPE_440_KVIT_PB) && 
                            (doc_req._err_parent_doc_id && doc_req._err_root_doc_id))
                        {
                            doc_req.parent_doc_id = get_fns_transp_parent_doc_id(f_name, out doc_req._err_parent_doc_id);
                            doc_req.root_doc_id = doc_req.parent_doc_id;
                            // err_parent_doc becomes true when this fallback found a transport
                            // row; it then switches the root date to the archive-name rule below.
                            err_parent_doc = !doc_req._err_parent_doc_id;

                        }
                    }
                    else
                    {
                        // SFR SMEV receipts link through the referenced es_file_id, so parent and
                        // root are the same document row, or 0 when none matches.
                        long parent_tran_id = find_source_es_doc_id_by_file_id(doc_req.es_ref_str_id);
                            doc_req.parent_doc_id = parent_tran_id;
                        doc_req.root_doc_id = parent_tran_id;
                    }
                }

                // The root name falls back to the file's own name, so it is never empty after this
                // step.
                doc_req.root_doc_name = get_fns_root_doc_name(f_name);
                if (doc_req.root_doc_name == "") doc_req.root_doc_name = f_name;
                if(doc_req.doc_tag != EFnsTagDocType.SFR_TAG_311_KVIT_SMEV)
                doc_req.nalog_number = get_fns_nalog_number(f_name);

                // 311 document labels get the number from the name appended.
                if (doc_req.doc_type == EDocFoivType.DOC_TYPE_311_DOC) doc_req.str_doc_req += doc_req.nalog_number;

                // Files tied to a transport take the root date from the archive-name rule, and the
                // rest from the root-document rule.
                if ((doc_req.doc_type == EDocFoivType.DOC_TYPE_311_KVIT_UV ||
                     doc_req.doc_type == EDocFoivType.DOC_TYPE_440_KVIT_IZVTUB) | err_parent_doc)
                {
                    doc_req.root_doc_date = get_date_from_tran_arch_fname(doc_req.root_doc_name);
                }
                else
                {
                    doc_req.root_doc_date = get_date_from_root_fname(doc_req.root_doc_name);
                }

                // Receipts, notices, BZ1 and notification files have their whole text loaded into
                // file_data, which register_doc_file_db writes to s_fns_files_ext; other types
                // keep whatever file_data already held.
                if(doc_req.doc_type == EDocFoivType.DOC_TYPE_311_KVIT_FOIV ||
                    doc_req.doc_type == EDocFoivType.DOC_TYPE_311_KVIT_UV ||
                    doc_req.doc_type == EDocFoivType.DOC_TYPE_440_BZ1 ||
                    doc_req.doc_type == EDocFoivType.DOC_TYPE_440_KVIT_FNS ||
                    doc_req.doc_type == EDocFoivType.DOC_TYPE_440_KVIT_IZVTUB ||
                    doc_req.doc_type == EDocFoivType.DOC_TYPE_440_KVIT_PB ||
                    doc_req.doc_type == EDocFoivType.DOC_TYPE_440_NOTIFICATION)
                      
                {
                    doc_req.file_data = file_utils.read_xml_or_html_file_to_string(full_f_name);
                }
            }
        }




    }
}
