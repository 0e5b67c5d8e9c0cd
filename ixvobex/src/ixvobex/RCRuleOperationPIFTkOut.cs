/*
 * Packs report files into signed, encrypted transport envelopes as one rule operation. The
 * constructor describes three inputs (a file list, a sender contact and a recipient contact) and a
 * file-mask result, and init_controls places them on the edit form. try_run resolves those inputs
 * and, for each file, calls parse_xtdd_header to read the fund registration code and reporting
 * date. It rejects unknown funds and reports already recorded in s_pif_files, and otherwise signs,
 * zips and encrypts a copy in a fresh temporary folder. The three produced files are copied beside
 * the computed result path, a row is inserted into s_pif_files, and the input file is deleted.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using ICSharpCode.SharpZipLib.Zip;

namespace ixvobex
{
    class RCRuleOperationPIFTkOut : RCRuleOperationBase
    {
        public RCRuleOperationPIFTkOut()
        {
            op_name_idx = 20;

            op_info = "PIF_TK_OUT\r\n" +
                        " - упаковка xtdd файла в транспортный конверт\r\n" +
                        "Входные параметры:\r\n" +
                        " параметр 1 - список файлов.\r\n" +
                        "    Тип:Файловый, список.\r\n" +
                        " параметр 2 - сертификат отправителя.\r\n" +
                        "    Тип:Контакт\r\n" +
                        " параметр 3 - сертификат получателя.\r\n" +
                        "    Тип:Контакт\r\n" +
                        "Результат:\r\n" +
                        "    Тип:Файловый, список.\r\n" +
                        "  путь назначения. задаётся\r\n" +
                        "  через <RES_NAME>,<RES_EXT>";
            // Input order matters: try_run and init_controls address these descriptors by index.
            // Index 0 is a file mask expanded into a list, and indexes 1 and 2 are crypto contacts
            // that try_run resolves by their string code.
            input_params = new RCOpArgDescriptor[3];
            input_params[0] = new RCOpArgDescriptor();
            input_params[0].arg_info = "входной список файлов. (маска)";
            input_params[0].arg_name = "Входной список файлов";
            input_params[0].arg_type = RCOpArgType.OP_ARG_TYPE_FILE;
            input_params[0].is_file_type = true;
            input_params[0].is_list = true;

            input_params[1] = new RCOpArgDescriptor();
            input_params[1].arg_info = "абонент-отправитель";
            input_params[1].arg_name = "абонент-отправитель";
            input_params[1].arg_type = RCOpArgType.OP_ARG_TYPE_AB_CRYPT;
            input_params[1].is_file_type = false;
            input_params[1].is_list = false;

            input_params[2] = new RCOpArgDescriptor();
            input_params[2].arg_info = "абонент-получатель";
            input_params[2].arg_name = "абонент-получатель";
            input_params[2].arg_type = RCOpArgType.OP_ARG_TYPE_AB_CRYPT;
            input_params[2].is_file_type = false;
            input_params[2].is_list = false;

            // try_run fills this mask once per input file and requires exactly one resulting path.
            // Only that path's directory is used; the names of the copied files come from the
            // temporary files.
            result = new RCOpArgDescriptor();
            result.arg_info = "маска файла пути назначения ";
            result.arg_name = "маска файла пути назначения";
            result.arg_type = RCOpArgType.OP_ARG_TYPE_FILE;
            result.is_list = true;

            // try_run reads both fields directly. The first makes every packed input file be
            // deleted, and the second makes an empty input list end with a no-new-operation
            // result. The two overrides below report false regardless of these values.
            flag_in_files_removed = true;
            flag_may_block_process = true;
        }

        public override bool is_RO_flag_may_block_process()
        {
            return false;
        }

        public override bool is_RO_flag_in_files_removed()
        {
            return false;
        }

        /// <summary>
        /// The new instance's constructor rebuilds the descriptors, and then the base-class
        /// parameters are copied over from this instance.
        /// </summary>
        public override RCRuleOperationBase create_copy()
        {
            RCRuleOperationPIFTkOut res = new RCRuleOperationPIFTkOut();
            res.copy_base_class_params_from(this);
            return res;
        }

        public override void init_controls(CFormRuleOpEdit op_form)
        {
            op_form.Text = get_sdt_form_capture(op_form.op_n_pos);

            op_form.init_base_geometry(0);
            op_form.fill_extra_params_panel();
            // Form slots 1 to 3 correspond to input_params indexes 0 to 2.
            op_form.fill_input_agr_ctrl(input_params[0], 1, false, false, false, null, null);
            op_form.fill_input_agr_ctrl(input_params[1], 2, false, true, false, null, null);
            op_form.fill_input_agr_ctrl(input_params[2], 3, false, true, false, null, null);
            op_form.fill_result_panel(result);
        }

        /// <summary>
        /// Reads the reporting date and the fund registration code from the file. It returns true
        /// only if the file loads, both elements exist and the date parses. Any exception is caught
        /// and its message is returned in err_txt1, so callers branch on the return value rather
        /// than catching.
        /// </summary>
        bool parse_xtdd_header(string f_path, out string err_txt1, out string xtdd_code, out DateTime xtdd_otch_date)
        {
            bool res = false;
            xtdd_code = "";
            xtdd_otch_date = DateTime.MinValue;
            err_txt1 = "";

            try
            {
                XmlDocument xdoc = new XmlDocument();
                xdoc.Load(f_path);
                // GetElementsByTagName matches the qualified name including the "av:" prefix, and
                // only the first match is used.
                XmlNodeList ch_elements = xdoc.GetElementsByTagName("av:ДатаПредставления");
                if (ch_elements.Count <= 0)
                    throw new System.SystemException("В файле " + Path.GetFileName(f_path) + " не найден элемент \"av:ДатаПредставления\"");

                string dat_txt = ch_elements[0].InnerText.Trim();
                // Only fixed positions are read: characters 0 to 3 are the year, 5 to 6 the month
                // and 8 to 9 the day, and the characters between them are ignored. The time is set
                // to 12:00. A shorter string or non-digits throw an exception, which ends up in
                // err_txt1.
                xtdd_otch_date = new DateTime(int.Parse(dat_txt.Substring(0, 4)), int.Parse( dat_txt.Substring(5, 2)), int.Parse(dat_txt.Substring(8, 2)), 12, 0, 0);

                ch_elements = xdoc.GetElementsByTagName("av:РегистрНомерПИФ");
                if (ch_elements.Count <= 0)
                    throw new System.SystemException("В файле " + Path.GetFileName(f_path) + " не найден элемент \"av:РегистрНомерПИФ\"");
                xtdd_code = ch_elements[0].InnerText.Trim();

                res = true;
            } catch (System.Exception ex1)
            {
                err_txt1 = ex1.Message;
            }

            return res;
        }

        /// <summary>
        /// Processes the input list one file at a time and stops at the first failure unless file
        /// backup is enabled. res ends up reflecting the last file handled. An empty list yields
        /// false with a no-new-operation result, because flag_may_block_process is set in the
        /// constructor.
        /// </summary>
        public override bool try_run(RCWorkContext context, RCStrProcessor s_proc, RCFileRecoverer f_recvr, bool is_background_mode)
        {
            bool res = false;
            s_proc.reset_for_new_op();

            // Runtime values must be filled before get_rt_values and get_filled_text are read from
            // the descriptors.
            s_proc.fill_input_runtime_values(input_params, get_op_name(), flag_in_files_removed, flag_may_block_process, f_recvr, null, null, null);

            string[] input_files_list = null;
            input_params[0].get_rt_values(out input_files_list);

            RCfData c_fdata = context.get_f_data();
            RCCryptoContact in_abonent1 = null;
            RCCryptoContact in_abonent2 = null;
            in_abonent1 = c_fdata.get_crypto_contact_by_strcode(input_params[1].get_filled_text());
            in_abonent2 = c_fdata.get_crypto_contact_by_strcode(input_params[2].get_filled_text());
            // Configuration is cached only when both contacts are found. A missing contact is
            // reported inside the try block below, so it surfaces only when there are files to
            // process.
            if ((in_abonent1 != null) && (in_abonent2 != null))
            {
                in_abonent1.cache_s_conf(c_fdata);
                in_abonent2.cache_s_conf(c_fdata);
            }

            PsDb a_con = context.get_db_con();
            if ((input_files_list != null) && (input_files_list.Length > 0))
            {
                try
                {
                    List<RCNotify> notify_list = null;
                    // From the active new-status notifiers, only those of the precheck-error
                    // subtype are kept; each one is sent the text of every rejected file.
                    c_fdata.get_active_notificators(out notify_list, RCNotifyType.NOTIFY_TYPE_PIF_NEW_STATUS);
                    List<RCNotifyPifNewStatus> n_pif_list = new List<RCNotifyPifNewStatus>();
                    for (int i = 0; i < notify_list.Count; i++)
                    {
                        RCNotifyPifNewStatus cur_obj1 = notify_list[i] as RCNotifyPifNewStatus;
                        if (cur_obj1.not_sub_type == RCNotifyPifSubType.NOTIFY_PIF_PRECHECK_ERR)
                        {
                            n_pif_list.Add(cur_obj1);
                        }
                    }
                    RCSmtpNoterConfig notif_conf = new RCLocalDbConfig(a_con).get_current_smtp_noter_config();

                    // This runs once per run that has files, before the contact check, so a run
                    // that then fails on missing contacts has still been counted.
                    context.inc_succ_op_count();
                    context.flush_virtual_events();

                    if ((in_abonent1 == null) || (in_abonent2 == null))
                        throw new System.SystemException("Не удаётся идентифицировать отправителя получателя в имеющихся СКЗИ.");

                    for (int i = 0; i < input_files_list.Length; i++)
                    {
                        string err_txt = "";
                        string xtdd_code = "";
                        DateTime xtdd_otch_date = DateTime.MinValue;
                        RCPifTag tag1 = null;

                        bool xtdd_is_ok = parse_xtdd_header(input_files_list[i], out err_txt, out xtdd_code, out xtdd_otch_date);
                        // Single quotes are doubled because the code is embedded in SQL string
                        // literals below.
                        string xtdd_code_sql = xtdd_code.Replace("'", "''");
                        string notify_txt = "";
                        if(xtdd_is_ok)
                        {
                            // A code that parses correctly but has no matching fund in the
                            // collection is still a rejection.
                            tag1 = context.get_f_data().get_pifs_collection().get_tag_by_str_id(xtdd_code);
                            if(tag1 == null)
                            {
                                err_txt = "В системе нет ПИФ с кодом=" + xtdd_code + " из файла-отчета" + Environment.NewLine;
                                err_txt = err_txt + "Входной файл: " + input_files_list[i];
                                notify_txt = err_txt;
                                xtdd_is_ok = false;
                            }
                        }
                        if (xtdd_is_ok)
                        {
                            // A report counts as already sent when a row exists with the same code
                            // and reporting date whose flag_was_warn is still false.
                            if(a_con.do_scalar_query("SELECT COUNT(*) as c1 FROM s_pif_files WHERE pif_code = '"+xtdd_code_sql+"' AND otch_date="+sql_utils.DateTime_ToSqlDateTimeStr(xtdd_otch_date, true)+ " AND flag_was_warn = false", true, true) > 0)
                            {
                                err_txt = "В системе уже ранее был отправлен ПИФ-отчет с кодом=" + xtdd_code + " и отчетной датой " + xtdd_otch_date.ToShortDateString();
                                notify_txt = err_txt + Environment.NewLine + "Входной файл: " + input_files_list[i] + Environment.NewLine;
                                notify_txt = notify_txt + "Файл был исключен из отправки, если вы все таки хотите отправить его повторно, следует выложить файл ещё раз.";
                                (new REvent(ELogLevel.UA_LOG_WARN, ELogType.UA_LOGT_SYSTEM, err_txt, notify_txt)).log();
                                // After the warning, the matching rows are flagged. The duplicate
                                // query then no longer matches them, so submitting the same file
                                // again lets it through, as the notification text says.
                                a_con.do_command_query("UPDATE s_pif_files SET flag_was_warn = true WHERE  pif_code ='" + xtdd_code_sql + "' AND otch_date=" + sql_utils.DateTime_ToSqlDateTimeStr(xtdd_otch_date, true), true, true);
                                xtdd_is_ok = false;
                            }
                        }

                        // Each rejection notifies the collected notifiers and logs a file error.
                        // notify_txt is built from err_txt only when no more specific text was set
                        // above.
                        if (!xtdd_is_ok)
                        {
                            if (notify_txt == "")
                                notify_txt = "Ошибка проверки входного файла " + Path.GetFileName(input_files_list[i]) + ":\r\n" + err_txt;
                            for (int i2 = 0; i2 < n_pif_list.Count; i2++)
                                n_pif_list[i2].try_send_notify_out_err(notif_conf, notify_txt);
                            (new REventRuleFileError(f_recvr, context, err_txt, input_files_list[i])).log();
                            // With file backup enabled, a rejected file is skipped and processing
                            // continues with res set to true; otherwise the run stops here and
                            // records an error result.
                            if (context.get_rule_use_file_backup())
                            {
                                res = true;
                                continue;
                            }
                            else
                            {
                                res = false;
                                context.set_last_rule_end_res(RCWorkContext.ELastRuleEndRes.LAST_RULE_RES_WAS_ERROR, err_txt);
                                break;
                            }
                        }

                        string[] out_list = null;
                        RCRuntimeStore rt_st = new RCRuntimeStore(tag1);
                        rt_st.set_doc_otch_date(xtdd_otch_date);
                        // The result mask is expanded with the fund tag and the reporting date, so
                        // both can take part in the destination path.
                        s_proc.fill_res_value(result, RCStrProcessor.EnStrProcType.STR_PROC_TYPE_N_ON_X, 1, rt_st, false);
                        result.get_rt_values(out out_list);

                        if (out_list.Length != 1)
                            throw new System.SystemException("Внутрення ошибка выполнения правила");
                        string full_out_path = out_list[0];

                        if (!Directory.Exists(TrGlobal.ProgDataAppDir + @"\pif_out"))
                            Directory.CreateDirectory(TrGlobal.ProgDataAppDir + @"\pif_out");

                        // Each file gets its own GUID-named folder under pif_out. The folder is
                        // not removed, and the encrypted file inside it is recorded below as
                        // cache_full_path.
                        string tmp_dir_path = TrGlobal.ProgDataAppDir + @"\pif_out\" + Guid.NewGuid().ToString();
                        Directory.CreateDirectory(tmp_dir_path); // в этот каталог мы будем класть файлы, которые собранны в транспортный контейнер

                        string tmp_file_xtdd = Path.Combine(tmp_dir_path, Path.GetFileName(input_files_list[i])); // файл XTDD будем подписывать

                        File.Copy(input_files_list[i], tmp_file_xtdd);

                        string file_path_sign = "";
                        // The copy is signed with the sender's contact, and file_path_sign
                        // receives the path of the produced signature file.
                        RCCryptoContext.SignFile(tmp_file_xtdd, in_abonent1, true, ref file_path_sign, RCCryptoContext.ERCSignCryptoMode.RC_SIGN_NONE);
                        byte[] data_file_xtdd = File.ReadAllBytes(tmp_file_xtdd);
                        byte[] data_file_xtdd_sign = File.ReadAllBytes(file_path_sign);

                        // The archive name is a fixed prefix plus the reporting date in dd.MM.yyyy
                        // format, and the encrypted file adds ".enc" to it.
                        string file_name_zip_only1 = "OCUD0420872_" + xtdd_otch_date.ToString("dd.MM.yyyy") + ".zip";
                        string full_path_zip_only1 = Path.Combine(tmp_dir_path, file_name_zip_only1);
                        string file_name_enc_only1 = file_name_zip_only1 + ".enc";
                        string full_path_enc_only1 = Path.Combine(tmp_dir_path, file_name_enc_only1);

                        FileStream fsw1 = new FileStream(full_path_zip_only1, FileMode.Create, FileAccess.Write, FileShare.Read);
                        ZipOutputStream zos1 = new ZipOutputStream(fsw1);

                        // Entry names use the input's base name with ".xtdd" and ".xtdd.sig",
                        // whatever the input's extension was; for example, report.xml yields
                        // report.xtdd and report.xtdd.sig.
                        ZipEntry z_entr = new ZipEntry(Path.GetFileNameWithoutExtension(tmp_file_xtdd) + ".xtdd");
                        zos1.PutNextEntry(z_entr);
                        zos1.Write(data_file_xtdd, 0, data_file_xtdd.Length);
                        zos1.CloseEntry();

                        ZipEntry z_entr1 = new ZipEntry(Path.GetFileNameWithoutExtension(tmp_file_xtdd) + ".xtdd.sig");
                        zos1.PutNextEntry(z_entr1);
                        zos1.Write(data_file_xtdd_sign, 0, data_file_xtdd_sign.Length);
                        zos1.CloseEntry();

                        // Closing the zip stream writes the archive's central directory, so the
                        // zip is complete only after this line and before it is read for
                        // encryption.
                        fsw1.Flush();
                        zos1.Close();

                        // now encrypt the file
                        List<RCCryptoContact> to_abonents = new List<RCCryptoContact>();

                        // The envelope is encrypted for the sender as well as the recipient.
                        to_abonents.Add(in_abonent1);
                        to_abonents.Add(in_abonent2);
                        string ret_blago_name = "";
                        RCCryptoContext.EncryptFile(full_path_zip_only1, full_path_enc_only1, to_abonents, RCCryptoContext.get_crypto_alg_oid_by_st(ret_blago_name));
                        // The encrypted size is stored in the database row as size_dest.
                        int file_sz_enc = (int)(new FileInfo(full_path_enc_only1)).Length;


                        // теперь осталось скопировать 3 файла в результат

                        // 1 ***********************
                        string cur_full_path_dest = Path.Combine(file_utils.get_directory_name(full_out_path), Path.GetFileName(tmp_file_xtdd));
                        // All three copies go into the directory of full_out_path and overwrite
                        // existing files with the same names.
                        File.Copy(tmp_file_xtdd, cur_full_path_dest, true);

                        // 2 ***********************
                        cur_full_path_dest = Path.Combine(file_utils.get_directory_name(full_out_path), file_name_zip_only1);
                        File.Copy(full_path_zip_only1, cur_full_path_dest, true);

                        // 3 ***********************
                        cur_full_path_dest = Path.Combine(file_utils.get_directory_name(full_out_path), file_name_enc_only1);
                        File.Copy(full_path_enc_only1, cur_full_path_dest, true);

                        // After the third copy, cur_full_path_dest holds the path of the encrypted
                        // file. That path is what the event, the result statistics and the dest
                        // columns refer to.
                        List<string> in_files_copy_list = new List<string>();
                        List<string> out_files_copy_list = new List<string>();
                        in_files_copy_list.Add(input_files_list[i]);
                        out_files_copy_list.Add(cur_full_path_dest);

                        string[] params1 = new string[] {Path.GetFileName(input_files_list[i]), Path.GetFileName(cur_full_path_dest),
                            input_files_list[i], cur_full_path_dest, full_path_enc_only1 };

                        // The code, the creation time, the reporting date and both sizes are
                        // inlined into the SQL. The names and paths are passed as :param01 to
                        // :param05 in the order of params1, and size_source is the length of the
                        // unencrypted file.
                        a_con.do_command_query_par("INSERT INTO public.s_pif_files(pif_code, date_cr, otch_date, source_fname, dest_fname, source_full_path, dest_full_path, size_source, size_dest, cache_full_path) VALUES('" + xtdd_code_sql + "', "
                            + sql_utils.DateTime_ToSqlDateTimeStr(DateTime.Now, true) + "," + sql_utils.DateTime_ToSqlDateTimeStr(xtdd_otch_date, true) + ", :param01, :param02, :param03, :param04, " + data_file_xtdd.Length.ToString() + "," + file_sz_enc.ToString() + ",:param05)", params1, true, true);

                        // The pif_files_state_seq sequence is advanced once per packed file.
                        a_con.get_seq_and_incr("pif_files_state_seq", true);

                        (new REventMpsoTkOut(context, this, in_files_copy_list, out_files_copy_list, new List<string>())).log();
                        s_proc.add_result_stat(cur_full_path_dest);

                        // Deletion uses the recoverer when file backup is on, so the input can be
                        // restored; otherwise the file is deleted directly.
                        if (flag_in_files_removed)
                        {
                            if (context.get_rule_use_file_backup())
                                f_recvr.make_safe_delete(input_files_list[i]);
                            else
                                File.Delete(input_files_list[i]);
                            (new REventFileDel(input_files_list[i], context)).log();
                        }
                        res = true;
                    }
                } catch (System.SystemException sex)
                {
                    // A SystemException from any file ends the whole loop, so files after it are
                    // left untouched. The message is recorded both as the input-files reason and
                    // as the rule's error result.
                    new RexBaseException(sex);
                    res = false;
                    f_recvr.set_input_rule_files_reason_text(sex.Message);
                    context.set_last_rule_end_res(RCWorkContext.ELastRuleEndRes.LAST_RULE_RES_WAS_ERROR, sex.Message);
                }
            } else
            {
                if (flag_may_block_process)
                {
                    res = false;
                    context.set_last_rule_end_res(RCWorkContext.ELastRuleEndRes.LAST_RULE_RES_NO_NEW_OP, "");
                }
                else
                    res = true;
            }

            // This closes the operation opened by reset_for_new_op at the start and runs on every
            // path that reaches the end of try_run.
            s_proc.end_op();

            return res;
        }

    }
}
