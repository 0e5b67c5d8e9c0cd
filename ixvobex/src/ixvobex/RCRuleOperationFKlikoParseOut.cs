/*
 * Loads outgoing report files into the database, one s_files record per file. try_run takes the
 * file list that the string processor resolves for the first argument. For each file,
 * parse_kliko_out reads the first form block to get the form code (OKUD) and the report date
 * (DTMO), and reads the first line to get the report kind. try_run then matches the form code to a
 * form tag and inserts rows into s_files, s_files_ext and s_files_keys. Before the new key is
 * inserted, earlier files with the same date, code and key type are deleted. A per-file error is
 * skipped when the rule uses file backup and otherwise stops the run; reset_for_new_op comes
 * first, and end_op is called on every exit.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Text;
using System.Data.SqlClient;
using System.Windows.Forms;

namespace ixvobex
{
    //FKlikoParseOut - парсинг пакетов исходящей отчетности формата КЛИКО
    class RCRuleOperationFKlikoParseOut : RCRuleOperationBase
    {   
        /// <summary>
        /// Declares the single input argument, a file list given by mask, along with the operation
        /// index and the help text. Both flags start true. try_run reads them to decide whether an
        /// empty list blocks the rule and whether processed inputs are deleted.
        /// </summary>
        public RCRuleOperationFKlikoParseOut()
        {
            op_name_idx = 2;
            op_info =
            "FKlikoParseOut\r\n" +
            " - разбор и загрузка одного или нескольких файлов исходящей отчетности\r\n" +
            "Входные параметры:\r\n" +
            " параметр 1 - список файлов.\r\n" +
            "    Тип:Файловый, список.\r\n";

            input_params = new RCOpArgDescriptor[1];

            input_params[0] = new RCOpArgDescriptor();
            input_params[0].arg_info = "входной список файлов. (маска)";
            input_params[0].arg_name = "Входной список файлов";
            input_params[0].arg_type = RCOpArgType.OP_ARG_TYPE_FILE;
            input_params[0].is_file_type = true;
            input_params[0].is_list = true;

            flag_in_files_removed = true;
            flag_may_block_process = true;
        } //public RCRuleOperationFKlikoParseOut()


        /// <summary>
        /// Returns false whatever flag_may_block_process holds.
        /// </summary>
        public override bool is_RO_flag_may_block_process()
        {
            return false;
        } //public override bool is_RO_flag_may_block_process()


        /// <summary>
        /// Returns false whatever flag_in_files_removed holds.
        /// </summary>
        public override bool is_RO_flag_in_files_removed()
        {
            return false;
        } //public override bool is_RO_flag_in_files_removed()


        /// <summary>
        /// Builds a fresh instance and copies the base-class settings into it; this class adds no
        /// fields of its own, so nothing else needs copying.
        /// </summary>
        public override RCRuleOperationBase create_copy()
        {
            RCRuleOperationFKlikoParseOut copy_op = new RCRuleOperationFKlikoParseOut();
            copy_op.copy_base_class_params_from(this);           

            return copy_op;
        } //public override RCRuleOperationBase create_copy()


        /// <summary>
        /// Sets the caption from the operation position, lays out the base geometry and places one
        /// input control in slot 1 for the file list. There is no result panel because this
        /// operation writes no output files.
        /// </summary>
        public override void init_controls(CFormRuleOpEdit op_form)
        {
            op_form.Text = get_sdt_form_capture(op_form.op_n_pos);
            op_form.init_base_geometry(0);
            op_form.fill_extra_params_panel();

            op_form.fill_input_agr_ctrl(
               this.input_params[0],
               1, false,
               false, false, null, null);
        } //public override void init_controls(CFormRuleOpEdit op_form)



        /// <summary>
        /// Returns true once it has seen a complete form block, from the first line starting
        /// BEGIN_FORM OED to the next END_FORM OED. The outputs default to empty strings and the G
        /// report kind, so a file whose first line names neither kind is treated as G. A closed
        /// block with no OKUD or DTMO line still returns true, with that key left empty. A missing
        /// file, or a file with no closed block, gives false and a message in err_txt.
        /// </summary>
        protected bool parse_kliko_out(string file_in,out string key_okud,out string key_date,
        out EDocType doc_type,out EDocKeyType key_type, out string body_long,
        out string err_txt)
        {
            err_txt = "";

            bool rval = false;          

            key_okud = "";
            key_date = "";
            body_long = "";
            doc_type = EDocType.DOC_TYPE_KLICO_G_REP;
            key_type = EDocKeyType.KEY_DOC_KLIKO_G_REP_DAILY;

            if(File.Exists(file_in)==false)
            {
                err_txt += "не найден входной файл - " + file_in;
                return false;
            } //if(File.Exists(file_in)==false)

            // Both reads use code page 866: all_lines drives the parsing, and body_long keeps the
            // whole unsplit text for s_files_ext.
            string[] all_lines = File.ReadAllLines(file_in,Encoding.GetEncoding(866));
            body_long = File.ReadAllText(file_in,Encoding.GetEncoding(866));
            

            
            List<string> tmp_pkg_lines = new List<string>();
            bool part_lines_flag = false;
            for(int i = 0; i<all_lines.Length; i++)
            {
                string cur_l = all_lines[i];

                // Only the first line decides the report kind: a line starting with K sets the K
                // key and document type, one starting with G sets the G ones.
                if(i==0)
                {
                    if(cur_l.StartsWith("BEGIN_REPORT K"))
                    {
                        key_type = EDocKeyType.KEY_DOC_KLIKO_K_REP_DAILY;
                        doc_type = EDocType.DOC_TYPE_KLICO_K_REP;
                    }

                    if(cur_l.StartsWith("BEGIN_REPORT G"))
                    {
                        key_type = EDocKeyType.KEY_DOC_KLIKO_G_REP_DAILY;
                        doc_type = EDocType.DOC_TYPE_KLICO_G_REP;
                    }
                } //if(i==0)
                

                // Collection starts at the form header and includes it. The closing END_FORM line
                // is collected too, because the flag is already set when that line arrives.
                if(cur_l.StartsWith("BEGIN_FORM OED"))
                {
                    part_lines_flag = true;                    
                } //if(cur_l.StartsWith("BEGIN_FORM OED"))

                if(part_lines_flag==true)
                {
                    tmp_pkg_lines.Add(cur_l);
                }

                // Only the first closed form block is examined, because break leaves the line loop
                // and later blocks are ignored. If the block holds several OKUD or DTMO lines, the
                // last one wins.
                if(cur_l.StartsWith("END_FORM OED") && part_lines_flag==true)
                {
                    for(int j = 0; j<tmp_pkg_lines.Count; j++)
                    {
                        string cur_lj = tmp_pkg_lines[j];

                        if(cur_lj.StartsWith("\"OKUD\"," ))
                        {
                            // Takes the text after the first comma, trims it and drops its first
                            // and last characters, the quotes. For the line "OKUD", "ABC" this
                            // yields ABC. A value shorter than two characters after trimming makes
                            // Substring throw.
                            cur_lj = cur_lj.Substring(cur_lj.IndexOf(',')+1);
                            cur_lj = cur_lj.Trim();
                            cur_lj = cur_lj.Substring(1,cur_lj.Length-2);
                            key_okud = cur_lj;
                        } //if(cur_lj.StartsWith("\"OKUD\"," ))

                        // Uses the same quote stripping as for OKUD. The resulting key_date is
                        // later cut by position into year, month and day, so it is expected to
                        // hold eight digits.
                        if(cur_lj.StartsWith("\"DTMO\"," ))
                        {
                            cur_lj = cur_lj.Substring(cur_lj.IndexOf(',')+1);
                            cur_lj = cur_lj.Trim();
                            cur_lj = cur_lj.Substring(1,cur_lj.Length-2);
                            key_date = cur_lj;
                        } //if(cur_lj.StartsWith("\"DTMO\"," ))
                    } //for(int j = 0; j<tmp_pkg_lines.Count; j++)

                    rval = true;
                    break;
                } //if(cur_l.StartsWith("END_FORM OED") && part_lines_flag==true)
            } //for(each file lines)

            if(rval==false)
            {
                err_txt += "Ошибка функции FKlikoParseOUT\r\n";
                err_txt += "ошибка чтения формата файла - " + file_in;                
            } //if(rval==false)

            return rval;
        } //protected bool parse_kliko_out(string file_in,out )



        /// <summary>
        /// Processes every file of the input list. An empty list returns false with the
        /// no-new-operations end result when flag_may_block_process is set, and true otherwise. The
        /// returned value follows the last file handled: a failure skipped under file backup leaves
        /// it true, and a failure without backup breaks out with false. A SystemException thrown
        /// anywhere in the loop ends the whole run with false and records its message in the
        /// context and the file recoverer.
        /// </summary>
        public override bool try_run(RCWorkContext context,RCStrProcessor s_proc,
        RCFileRecoverer f_recvr,bool is_background_mode)
        {
            bool rval = false;

            //не забываем сбросить состояние перед новым запуском (нельзя его делать в конструкторе  -
            //ведь на одно и то же правило может быть несколько экземпляров класса 
            s_proc.reset_for_new_op();
            // Resolves the argument masks into the concrete file list that get_rt_values reads
            // back just below.
            s_proc.fill_input_runtime_values(this.input_params,
                get_op_name(),
                this.flag_in_files_removed,
                this.flag_may_block_process,
                f_recvr,null,null,null);

            string[] in_files = null;
            input_params[0].get_rt_values(out in_files);
            PsDb db_con = context.get_db_con();

            if (in_files == null || in_files.Length <= 0)
            {
                if (this.flag_may_block_process == true)
                {
                    rval = false;
                    //считаем, что в этом случае при проверке новых op скрипт не есть успешно завершеным
                    context.set_last_rule_end_res(
                        RCWorkContext.ELastRuleEndRes.LAST_RULE_RES_NO_NEW_OP, "");
                }
                else
                {
                    rval = true;
                } //else

                s_proc.end_op();
                return rval;
            } //if(in_files==null || in_files.Length<=0)

            try
            {
                // rval starts true so that a run in which every file is skipped under file backup
                // still counts as a success. inc_succ_op_count runs before any file is processed.
                rval = true;
                context.inc_succ_op_count();

                // а если по каким-то причинам операция excepted, то они окажутся у следующего удачного op
                context.flush_virtual_events();

                for (int i = 0; i < in_files.Length; i++)
                {
                    #region ExtractKOUT_parameters

                    // The s_files id is taken before parsing, so a file that later fails parsing
                    // or tag matching still consumes an id.
                    int new_file_id = (int)db_con.get_seq_and_incr("s_files_file_id_seq", true);

                    //инициализация свойств файлового архива
                    string file_s_name = file_utils.get_short_f_name(in_files[i]);
                    string file_path_name = file_utils.get_path(in_files[i]);

                    //файлы у которых время создания одинаково - выпадают из-под поиска последнего
                    // пакета - то есть мы должны создавать файлы - с различными днями создания
                    DateTime dt_create = DateTime.UtcNow;


                    //в данной процедуре ссылки на внешние переменные и доступы к БД не 
                    //поддерживаются в целях сокращения заморочек с утечкой памяти

                    string key_okud = "";
                    string key_date = "";
                    string body_long = "";
                    EDocType doc_type = EDocType.DOC_TYPE_KLICO_G_REP;
                    EDocKeyType doc_key_type = EDocKeyType.KEY_DOC_KLIKO_G_REP_DAILY;
                    string err_txt = "";
                    rval = parse_kliko_out(in_files[i],out key_okud,out key_date,out doc_type,
                        out doc_key_type,out body_long,out err_txt);                                                           
                    // A parse failure is logged against the file. Under file backup the file is
                    // skipped and left in place; otherwise the run stops with an error end result
                    // and rval false.
                    if(rval==false)
                    {

                        new REventRuleFileError(f_recvr,context, err_txt, in_files[i]).log();

                        if (context.get_rule_use_file_backup() == true)
                        {
                            rval = true; //операция была просто пропущена
                            continue;
                        }
                        else
                        {
                            context.set_last_rule_end_res(
                                RCWorkContext.ELastRuleEndRes.LAST_RULE_RES_WAS_ERROR, err_txt);
                            break;
                        }
                    } //if(rval==false)

                    // When the rule has tags of its own, the form code must match one of them;
                    // when it has none, any form tag in the system with that code is accepted.
                    RCTagCollection tag_coll = context.get_f_data().get_form_tags(false);
                    List<int> rule_depend_tags;
                    context.get_curr_rule_tags_ids(out rule_depend_tags);

                    {
                        bool top_err_flag = false;
                        string log_err_test1 = "", log_err_text2 = "";
                        int tag_form_id = -1;
                        RCFormTag curr_prj_tag = null;

                        if (rule_depend_tags.Count > 0)
                        {
                            // Stops at the first rule tag whose OKUD equals the file's. If none
                            // matches, tag_form_id stays -1, which triggers the error branch
                            // below.
                            for (int k = 0; k < rule_depend_tags.Count; k++)
                            {
                                curr_prj_tag = tag_coll.get_tag_by_id(rule_depend_tags[k]);
                                if (curr_prj_tag.get_okud() == key_okud)
                                {
                                    tag_form_id = rule_depend_tags[k];
                                    break;
                                }
                            } //for k

                            if (tag_form_id < 0)
                            {
                                top_err_flag = true;
                                log_err_test1 = "Среди тэгов-форм, заданных в процедуре нет формы с ОКУД=" + key_okud + " из файла-отчета\r\n";
                                log_err_test1 += "Входной файл: " + in_files[i];
                                log_err_text2 = "не совпадение по коду по ОКУД, заданных в процедуре и вх.файле отчета";
                            }
                        }
                        else
                        {
                            curr_prj_tag = tag_coll.get_tag_by_okud(key_okud);
                            if (curr_prj_tag != null)
                            {
                                tag_form_id = curr_prj_tag.get_id();
                            }
                            else
                            {
                                top_err_flag = true;
                                log_err_test1 = "Среди тэгов-форм системы нет формы с ОКУД=" + key_okud + " из файла-отчета\r\n";
                                log_err_test1 += "Входной файл: " + in_files[i] + "\r\n";
                                log_err_test1 += "Следует добавить данную форму (окно \"настройки\")";
                                log_err_text2 = "код формы по ОКУД из файла-отчета не найден в системе";
                            }
                        } //if(rule_depend_tags.Count>0)

                        // An unmatched form code is handled like a parse failure: the file is
                        // skipped under file backup, otherwise the run ends with an error result.
                        // The postfix carries the short reason next to the detailed text.
                        if (top_err_flag == true)
                        {
                            REventRuleFileError tmp_e_log = new REventRuleFileError(f_recvr, context, log_err_test1, in_files[i]);
                            tmp_e_log.set_postfix(log_err_text2);
                            tmp_e_log.log();
                            
                            if (context.get_rule_use_file_backup() == true)
                            {
                                rval = true; //операция была просто пропущена
                                continue;
                            }
                            else
                            {
                                rval = false;
                                context.set_last_rule_end_res(
                                    RCWorkContext.ELastRuleEndRes.LAST_RULE_RES_WAS_ERROR, log_err_test1);
                                break;
                            }
                        } //if(top_err_flag==true)

                        //анализ реквизитов"
                        short cur_d_year = Int16.Parse(key_date.Substring(0, 4));
                        // key_date is cut by position: characters 0-3 give the year, 4-5 the month
                        // and 6-7 the day. A shorter or non-numeric value, or an impossible month
                        // or day, throws here and ends the whole run through the catch below. The
                        // document date is fixed at noon, local time.
                        short cur_d_month = Int16.Parse(key_date.Substring(4, 2));
                        short cur_d_day = Int16.Parse(key_date.Substring(6, 2));
                        DateTime file_doc_date = new DateTime(cur_d_year, cur_d_month, cur_d_day, 12, 0, 0, 0, DateTimeKind.Local);
                        string doc_date_req = "";
                        // The requisite string is the report-kind prefix followed by the form
                        // code, so a G report with OKUD ABC gives G-ABC.
                        if (doc_type == EDocType.DOC_TYPE_KLICO_G_REP)
                        {
                            doc_date_req = "G-";
                        } //if(doc_type==EDocType.DOC_TYPE_KLICO_G_REP)

                        if (doc_type == EDocType.DOC_TYPE_KLICO_K_REP)
                        {
                            doc_date_req = "K-";
                        } //if(doc_type==EDocType.DOC_TYPE_KLICO_K_REP)
                        doc_date_req += key_okud;

                        // Values computed here go straight into the SQL text, while the file name,
                        // path, rule name and requisite string go in as parameters. The array
                        // passed below is ordered by parameter number. So :param03 receives the
                        // rule name and :param04 the requisite string, although they appear in the
                        // opposite order in the statement.
                        string sql_txt =
                         "INSERT INTO s_files(file_id, dt_create, f_short_name, f_path, doc_date, str_doc_req,"
                         + "doc_internal_type, tag_id, str_proc_res, proc_status, s_rule_id,s_rule_str_name, io_type)"
                         + " VALUES ("
                         + new_file_id.ToString() + ", "
                         + sql_utils.DateTime_ToSqlDateTimeStr(dt_create, true) + ",:param01"
                         + ",:param02,"
                         + sql_utils.DateTime_ToSqlDateTimeStr(file_doc_date, true) + ",:param04,  "
                         + ((int)doc_type).ToString() + ","
                         + tag_form_id.ToString() + ",NULL," + 0.ToString() + ","
                         + context.get_curr_rule_id().ToString() + ",:param03,"
                         + 0.ToString()
                         + ")";

                        db_con.do_command_query_par(sql_txt,
                            new string[] { file_s_name, file_path_name, context.get_curr_rule_name(), doc_date_req }, true, true);

                        // The full text is stored only when the file had content, so an empty file
                        // gets no s_files_ext row.
                        if(body_long.Length>0)
                        {
                            sql_txt = "INSERT INTO s_files_ext(file_id, body_long) VALUES (" + new_file_id.ToString() +
                             ", :param01)";
                            
                            db_con.do_command_query_par(sql_txt, new string[]{ body_long },true,true);
                        }

                        // Removes earlier s_files rows whose key matches this file's date, form
                        // code and key type. This runs before the new key is inserted, so the row
                        // just added for this file has no key yet and survives the delete.
                        sql_txt = "DELETE FROM s_files WHERE s_files.file_id IN "
                        + " (SELECT file_id FROM  s_files_keys WHERE str_par1 = :param01 AND str_par2 = :param02 "
                        + " AND key_tp = " + ((int)doc_key_type).ToString()
                        + ")";

                        db_con.do_command_query_par(sql_txt, new string[] { key_date, key_okud }, true, true);


                        sql_txt = "INSERT INTO s_files_keys(file_id, str_par1, str_par2,key_tp) "
                        + "VALUES (" + new_file_id.ToString() + ",:param01, :param02,"
                        + ((int)doc_key_type).ToString() + ")";

                        db_con.do_command_query_par(sql_txt, new string[] { key_date, key_okud }, true, true);

                        // Advances the files state sequence once for each stored file; the
                        // returned value is not used here.
                        db_con.get_seq_and_incr("files_state_seq", true);

                        // Logs a one-to-one operation event, with the loop index as the step
                        // number and the matched form tag.
                        REventOp op_statistics = new REventOp(context, this, REventOp.EOpEvenType.Op1on1);
                        op_statistics.set_step_num(i);
                        op_statistics.set_tag_form_id(tag_form_id);
                        op_statistics.log();

                        string new_f_descr = "Новый исходящий отчет с реквизитами " +
                        doc_date_req + " на '" + file_doc_date.Date.ToShortDateString() + "' записан в БД SVKCLient";

                        REvent top_e_log = new REvent(
                        ELogLevel.UA_LOG_INFO, ELogType.UA_LOGT_SYSTEM,
                        new_f_descr,"");

                        top_e_log.set_context_params(context);
                        top_e_log.set_tag_form_id(tag_form_id);
                        top_e_log.log();


                        // Input removal happens only after all database writes for the file have
                        // succeeded. Under file backup the recoverer deletes the file, otherwise
                        // File.Delete removes it directly; either way a deletion event is logged.
                        if (this.flag_in_files_removed == true)
                        {
                            if (context.get_rule_use_file_backup() == true)
                            {
                                f_recvr.make_safe_delete(in_files[i]);
                            }
                            else
                            {
                                File.Delete(in_files[i]);
                            }

                            REventFileDel t_eFileDel = new REventFileDel(in_files[i], context);
                            t_eFileDel.set_tag_form_id(tag_form_id);
                            t_eFileDel.log();
                        } //if(this.flag_in_files_removed==true)

                        #endregion ExtractKOUT_parameters

                            // Adds the processed input file to the string processor's result list.
                            s_proc.add_result_stat(in_files[i]);

                    } //Extract KOUT
                } //for
            } //operation try
            catch (SystemException se)
            {
                // The exception is wrapped but not rethrown. The failure is reported only through
                // the false return, the recoverer's reason text and the context's error end
                // result.
                RexBaseException rexc = new RexBaseException(se);

                rval = false;
                f_recvr.set_input_rule_files_reason_text(se.Message);
                context.set_last_rule_end_res(
                    RCWorkContext.ELastRuleEndRes.LAST_RULE_RES_WAS_ERROR,
                    se.Message);
            } //catch (SystemException se)
            
            // end_op closes the operation after both success and a caught failure.
            s_proc.end_op();
            return rval;
        } //public bool try_run()


    } //FKlikoParseOut
} //namespace ixvobex
