/*
 * Packs outgoing ПСВБК and ЗВБК archives and УКВБК requests into signed transport archives for
 * ЕПВВ. try_run builds a CbVbk181OutFileEnumerator for the configured flow type and passes it to
 * s_proc.fill_input_runtime_values, then reads the resolved input list from input_params[0]. After
 * a license check, each input is added to a CbVbk181OutContext, and arch_next is called
 * repeatedly, each call yielding one archive. Each archive and its source files are copied to the
 * backup masks, and then the inputs it consumed are deleted. save_from_controls_childs validates,
 * at edit time, the settings that try_run later relies on.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ixvobex;


namespace cb_workflow
{
    /// <summary>
    /// Chooses one iteration's batch: it sorts the found paths and keeps those that fit the flow
    /// type's name rules, are not excluded, can be locked and are non-empty. It stops at the first
    /// file that would push the batch over the byte limit.
    /// </summary>
    class CbVbk181OutFileEnumerator : RCFileEnumerator
    {

        /// <summary>
        /// алгоритм файлового контроллера будет зависеть от формы CBVbk181OutFlowType
        /// </summary>
        protected RCVbk181FlowType flow_type = null;

        /// <summary>
        /// уже упакованные не более 41943040 байт на итерацию - т.е 40 мб
        /// </summary>
        protected int max_iter_size_bytes = 41943040;

        public CbVbk181OutFileEnumerator(RCVbk181FlowType _flow_type) : base()
        {
            flow_type = new RCVbk181FlowType(_flow_type);
            if (flow_type.val == RCVbk181FlowType.EVBK181_TYPE_UKVBK)
                max_iter_size_bytes = 40960 * 128; //для УКВБК ограничение 5 мб на итерацию
        }


        /// <summary>
        /// проверка правильности имени входного файла
        /// для ВБК-181-О 2012:
        ///  .xml  файл для УКВБК ( в Upload/UKVBK31080000 01.xml)
        ///  .А0  файл для ЗВБК
        ///  .АН1  файл для ПСВБК
        /// </summary>
        /// <param name="full_f_path"></param>
        /// <returns></returns>
        protected  bool check_in_file_mask(string full_f_path)
        {
            // Name and extension are upper-cased, so every prefix and extension test below ignores
            // case.
            string fname = Path.GetFileNameWithoutExtension( full_f_path).ToUpper();
            string fext = Path.GetExtension( full_f_path).ToUpper();

            bool flag_ext = false;
            if (flow_type.val == RCVbk181FlowType.EVBK181_TYPE_ZVBK |
                flow_type.val == RCVbk181FlowType.EVBK181_TYPE_PSVBK)
            {//ФЛ

                // For ЗВБК and ПСВБК the extension, dot included, must be four characters: .ARJ,
                // or .A followed by two digits, such as .A01.
                if (fext.Length == 4)
                {//1)расширение файла .Anm n>=0 m>=0
                    if ((fext.StartsWith(".A") && Char.IsDigit(fext[2]) && Char.IsDigit(fext[3])) ||
                        fext == ".ARJ")
                        flag_ext = true;

                }
            }

            // УКВБК accepts only .XML.
            if (flow_type.val == RCVbk181FlowType.EVBK181_TYPE_UKVBK && fext == ".XML")
                flag_ext = true;

            if (!flag_ext)
                return false;


            // Example: VBK0001.A01 passes both tests for ЗВБК or ПСВБК, while VBK0001.XML fails
            // the extension step and returns false before the prefix is examined.
            if ((flow_type.val == RCVbk181FlowType.EVBK181_TYPE_ZVBK ||
                flow_type.val == RCVbk181FlowType.EVBK181_TYPE_PSVBK) && 
                (fname.StartsWith("VBK") || fname.StartsWith("KR") || fname.StartsWith("ZVBK") || fname.StartsWith("ZKR")) )
            {
                //2)в имени файла префикс VBK,KR,ZVBK,ZKR в любом регистре в самом начале
                return true;
            }

            if ((flow_type.val == RCVbk181FlowType.EVBK181_TYPE_PSVBK) && ( 
                fname.StartsWith("VBK") || fname.StartsWith("KR") || fname.StartsWith("ZVBK") || fname.StartsWith("ZKR")))
            {
                //2)в имени файла префикс VBK,KR,ZVBK,ZKR в любом регистре в самом начале
                return true;
            }

            if (flow_type.val == RCVbk181FlowType.EVBK181_TYPE_UKVBK)
            {
                //3).xml  файл для УКВБК ( в Upload/UKVBK31080000 01.xml)
                if (fname.StartsWith("UKVBK") && fname.Length > 13)
                {
                    long t_l = 0;
                    if (Int64.TryParse(fname.Substring(5, 8), out t_l))
                    {
                        return true;
                    }
                }
            }

            return false;
        }


        public override bool enum_files_by_mask(out string[] f_mas, string mask, string[] exclude_files, bool inv_flag)
        {
            bool files_all_found = true;


            string[] f_mas_full_path = new string[0];

            f_mas_full_path = file_utils.search_files_mask_light(mask);


            f_mas = f_mas_full_path;
            
            // Finding nothing counts as complete: an empty array and true.
            if (f_mas.Length == 0)
            {
                files_all_found = true;
                return files_all_found;
            }
            //сортировка в лексикграфич. порядеке, нужно для УКВБК - по имени
            Array.Sort<string>(f_mas);

            List<string> lst_t_path = new List<string>();
            long cur_sum_size = 0;
            for (int i = 0; i < f_mas.Length; i++)
            {
                bool in_exclude = false;
                if (exclude_files != null)
                {
                    // Exclusion compares full paths exactly, including case; a null exclude list
                    // means no exclusions.
                    for (int k = 0; k < exclude_files.Length; k++)
                    {
                        if (exclude_files[k] == f_mas[i])
                        {
                            in_exclude = true;
                            break;
                        }
                    }
                }

                // && short-circuits, so the lock attempt runs only for files that passed the name
                // and exclusion tests. A file failing any test is skipped without changing the
                // return value.
                if (check_in_file_mask(f_mas[i]) && !in_exclude && file_utils.try_block_file(f_mas[i], 6))
                {
                    // Zero-size files are skipped.
                    if (file_utils.get_file_size(f_mas[i], true, true) != 0)
                    {
                        // The first accepted file is always taken, so a single file larger than
                        // the limit still goes out alone. Example with the УКВБК limit of 5242880
                        // bytes: files of 3 MiB and 3 MiB give a first take at sum 0, then a stop,
                        // because 6 MiB exceeds the limit.
                        if ((cur_sum_size + file_utils.get_file_size(f_mas[i], true, false)) <= max_iter_size_bytes || cur_sum_size == 0)
                        {
                            lst_t_path.Add(f_mas[i]);
                            cur_sum_size += file_utils.get_file_size(f_mas[i], true, false);
                        }
                        else
                        {
                            // Returning false tells the caller that at least one eligible file was
                            // left for a later iteration.
                            files_all_found = false;
                            break;
                        }
                    }
                }
            }


            // Only the accepted paths are returned, still in sorted order.
            f_mas = lst_t_path.ToArray();

            return files_all_found;

        }

    }

    /// <summary>
    /// правило ВБК-181 - "подписать пакетом и отправить исходящие в ЕПВВ картотеки 2 и УКВБК" - RCRuleOperationVbk181Out
    /// </summary>
    public class RCRuleOperationVbk181Out : RCRuleOperationBase
    {
        public const int OP_NAME_INDEX = 55;

        /// <summary>
        /// Static, so this cache of already reported messages is shared by every instance of the
        /// rule. Together with the per-instance errors_dt it is passed to base_utils.add_cache_str,
        /// whose result decides whether the license warning is logged on a given run.
        /// </summary>
        protected static SortedDictionary<string, DateTime> error_messages = new SortedDictionary<string, DateTime>();

        protected DateTime errors_dt = DateTime.MinValue;


        /// <summary>
        /// Declares six inputs (file mask, sender code nnnn/ffff, sender and recipient contacts,
        /// flow type, send mode) and two file-mask results for backups. The send mode defaults to
        /// str_flow_name(0), which save_from_controls_childs rejects, so the mode must be changed
        /// before the rule can be saved.
        /// </summary>
        public RCRuleOperationVbk181Out()
            : base()
        {
            op_name_idx = OP_NAME_INDEX;
            op_info =
"VBK_181_OUT\r\n" +
" - упаковка архивов ПСВБК,ЗВБК а также запросов УКВБК  в транспортный конверт и отправка на ЕПВВ\r\n" +
"Входные параметры:\r\n" +
" параметр 1 - список файлов.\r\n" +
"    Тип:Файловый, список.\r\n" +
" параметр 2 -  код отправителя nnnn/ffff (4+4 цифры).\r\n" +
"    Тип:Строка\r\n" +
" параметр 3 - сертификат отправителя.\r\n" +
"    Тип:Контакт\r\n" +
" параметр 4 - сертификат получателя.\r\n" +
"    Тип:Контакт\r\n" +
" параметр 5 - тип отчетности.\r\n" +
"    Тип:список\r\n" +
" параметр 6 - режим отправки.\r\n" +
"    Тип:список\r\n";

            input_params = new RCOpArgDescriptor[6];
            input_params[0] = new RCOpArgDescriptor();
            input_params[0].arg_info = "Входной список файлов. (маска)";
            input_params[0].arg_name = "Входной список файлов";
            input_params[0].arg_type = RCOpArgType.OP_ARG_TYPE_FILE;
            input_params[0].is_file_type = true;
            input_params[0].is_list = true;

            input_params[1] = new RCOpArgDescriptor();
            input_params[1].arg_info = "Код отправителя:номер КО/филиал(4+4 цифр) nnnn/ffff";
            input_params[1].arg_name = "Код отправителя:номер КО/филиал(4+4 цифр) nnnn/ffff";
            input_params[1].arg_type = RCOpArgType.OP_ARG_TYPE_STRING;
            input_params[1].is_file_type = false;
            input_params[1].is_list = false;
           

            input_params[2] = new RCOpArgDescriptor();
            input_params[2].arg_info = "Абонент-отправитель";
            input_params[2].arg_name = "Абонент-отправитель";
            input_params[2].arg_type = RCOpArgType.OP_ARG_TYPE_AB_CRYPT;
            input_params[2].is_file_type = false;
            input_params[2].is_list = false;

            input_params[3] = new RCOpArgDescriptor();
            input_params[3].arg_info = "Абонент-получатель";
            input_params[3].arg_name = "Абонент-получатель";
            input_params[3].arg_type = RCOpArgType.OP_ARG_TYPE_AB_CRYPT;
            input_params[3].is_file_type = false;
            input_params[3].is_list = false;

            input_params[4] = new RCOpArgDescriptor();
            input_params[4].arg_info = "Тип отчетности";
            input_params[4].arg_name = "Тип отчетности";
            input_params[4].arg_type = RCOpArgType.OP_ARG_TYPE_STRING;
            input_params[4].is_file_type = false;
            input_params[4].is_list = false;
            input_params[4].fill_param_value(RCVbk181FlowType.FromIntToStr(2));

            input_params[5] = new RCOpArgDescriptor();
            input_params[5].arg_info = "Режим отправки ЕПВВ";
            input_params[5].arg_name = "Режим отправки ЕПВВ";
            input_params[5].arg_type = RCOpArgType.OP_ARG_TYPE_STRING;
            input_params[5].is_file_type = false;
            input_params[5].is_list = false;
            input_params[5].fill_param_value(lkcb_workflow.EDocRFoivWorkFlowType.str_flow_name(0));

            result = new RCOpArgDescriptor();
            result.arg_info = "Бэкап транспортных архивов, выложенных на отправку";
            result.arg_name = "Бэкап транспортных архивов, выложенных на отправку - задайте маску пути для бэкапа файлов";
            result.arg_type = RCOpArgType.OP_ARG_TYPE_FILE;
            result.is_list = true;

            result_secondary = new RCOpArgDescriptor();
            result_secondary.arg_info = "Бэкап исходных файлов, маска пути файлов";
            result_secondary.arg_name = "Бэкап исходных файлов, маска пути для сохранения файлов перед упаковкой в тр.архивы";
            result_secondary.arg_type = RCOpArgType.OP_ARG_TYPE_FILE;
            result_secondary.is_list = true;

            // With this set, try_run deletes each archive's consumed inputs right after the
            // archive is handled.
            flag_in_files_removed = true;
            flag_may_block_process = true;//если все входные файлы заблокированы - поиск файлов будет выполняться быстрее

        }


        public override RCRuleOperationBase create_copy()
        {
            RCRuleOperationVbk181Out t_res = new RCRuleOperationVbk181Out();
            t_res.copy_base_class_params_from(this);
            return t_res;
        }


        /// <summary>
        /// заполнение контролов формы редактирования - op_form
        /// </summary>
        /// <param name="op_form"></param>
        public override void init_controls(CFormRuleOpEdit op_form)
        {
            op_form.Text = get_sdt_form_capture(op_form.op_n_pos);

            op_form.init_base_geometry(0);
            op_form.fill_extra_params_panel();

            // Parameters fill control slots 1 to 6 in order; the flow type and send mode slots get
            // fixed value lists to choose from.
            op_form.fill_input_agr_ctrl(input_params[0], 1);
            op_form.fill_input_agr_ctrl(input_params[1], 2);
            op_form.fill_input_agr_ctrl(input_params[2], 3);
            op_form.fill_input_agr_ctrl(input_params[3], 4);
            op_form.fill_input_agr_ctrl(input_params[4], 5, false, false, false, RCVbk181FlowType.enum_str_values());
            op_form.fill_input_agr_ctrl(input_params[5], 6, false, false, false, lkcb_workflow.EDocRFoivWorkFlowType.get_st_flow_list());


            op_form.fill_result_panel(result);
            op_form.fill_result_secondary_panel(result_secondary);
        }

        public override bool save_from_controls_childs(CFormRuleOpEdit op_form, byte func1, byte func2, byte func3, PsDb db_conn, RCRule p_rule)
        {
            string msg_to_user;


            if (db_conn != null)
            {
                // With a connection, the VBK-181-OUT bit must be set in func2 and the ВБК-181 КО
                // requisites must be filled in; without a connection both checks are skipped.
                bool limit_error = true;
                if (db_conn != null)
                {
                    if ((func2 & (byte)EnOpLicenseLimit.OP_LIC_LIMIT_VBK_181_OUT) == (byte)EnOpLicenseLimit.OP_LIC_LIMIT_VBK_181_OUT)
                        limit_error = false;

                    if(limit_error)
                    {
                        base_utils.ShowErrorMessage("Не поддерживается для данного типа лицензии", "");
                        return false;
                    }
                }


                if (new RCLocalDbConfig(db_conn).get_current_vbk181_config().is_empty())
                {
                    string err_mess = "Необходимо настроить все реквизиты КО для данной отчетности через главное окно настроек!";
                    base_utils.ShowErrorMessage(err_mess, "");
                    return false;
                }
            }



            // УКВБК inputs need a mask delay of at least 20 seconds. Other flow types need a
            // trigger file, from which try_run later reads otch_date.
            RCVbk181FlowType t_f_flow = new RCVbk181FlowType(input_params[4].get_filled_text());
            if (t_f_flow.val == RCVbk181FlowType.EVBK181_TYPE_UKVBK)
            {
                if (!op_form.check_delay_input_mask(20, out msg_to_user))
                {
                    string err_mess = 
"В маске пути входных файлов необходимо задать задержку не менее 20 сек.\r\n" +
"Например: C\\temp\\* << 20 sec";
                    base_utils.ShowErrorMessage(err_mess, "");
                    return false;
                }
            }
            else
            {
                if (!op_form.check_input_is_rt_file(out msg_to_user))
                {
                    string err_mess =
"В маске пути входных файлов необходимо задать триггерный файл с параметрами!\r\n" +
"Например: C\\temp\\*.arj <= start.txt";
                    base_utils.ShowErrorMessage(err_mess, "");
                    return false;
                }
            }


            string msg = "";
            // msg_to_user is filled by whichever of the two checks above ran, and its text must
            // end with "*".
            if (!msg_to_user.ToLower().EndsWith("*"))
            {
                msg =
@"Маска пути входный файлов должна быть настроена на поиск файлов без расширения (*)";
                base_utils.ShowErrorMessage(msg, "");
                return false;
            }

            string f_ko_numb_regn4 = input_params[1].get_filled_text();
            string ko_numb_regn = "";
            string ko_numb_fil = "";
            // try_run parses the same code again at run time and fails the run if it does not
            // parse.
            if (!CbVbk181OutContext.parse_ko_numb_regn4_fil4(f_ko_numb_regn4, out ko_numb_regn, out ko_numb_fil))
            {
                msg =
"Задайте код отправителя в виде nnnn/ffff\r\n" +
"nnnn - рег.номер\r\n" +
"ffff - номер филиала!";
                base_utils.ShowErrorMessage(msg, "");
                return false;
            }

            t_f_flow = new RCVbk181FlowType(input_params[4].get_filled_text());

            string f_operreg = input_params[5].get_filled_text();
            // Mode 0 is refused; any other mode requires active ЕПВВ output nodes, with
            // to_srvc_bur set only for mode 2.
            if (f_operreg != lkcb_workflow.EDocRFoivWorkFlowType.str_flow_name(0))
            {
                bool to_srvc_bur = false;
                // The test EPVV send mode checks the nodes of the test route.
                if (f_operreg == lkcb_workflow.EDocRFoivWorkFlowType.str_flow_name(2))
                    to_srvc_bur = true;


                string err_mess = "";
                if (!RCRuleOperation4512OutDb.check_out_nodes_active_for_epvv(db_conn, to_srvc_bur, out err_mess))
                {
                    base_utils.ShowErrorMessage(err_mess, "");
                    return false;
                }
            }
            else
            {
                base_utils.ShowErrorMessage("Режим отправки \"СВК\" не предусмотрен в данной процедуре", "");
                return false;
            }



            return true;
        }

        public override bool try_run(RCWorkContext context,
            RCStrProcessor s_proc, RCFileRecoverer f_recvr, bool is_background_mode)
        {
            bool res = false;

            // Every run starts with reset_for_new_op and ends with s_proc.end_op below.
            s_proc.reset_for_new_op();

            PsDb db_conn = context.get_db_con();

            // The enumerator is created first so input resolution applies its name, lock and size
            // rules; input_params[0] then holds only the chosen batch.
            CbVbk181OutFileEnumerator file_cntrl = new CbVbk181OutFileEnumerator(new RCVbk181FlowType(input_params[4].get_filled_text()));
            s_proc.fill_input_runtime_values(input_params, get_op_name(), flag_in_files_removed, flag_may_block_process, f_recvr, null, file_cntrl);
            string[] input_files = null;
            input_params[0].get_rt_values(out input_files);

            RCfData f_data = context.get_f_data();

            RCVbk181FlowType f_flow = new RCVbk181FlowType(input_params[4].get_filled_text());
            uint f_operreg = lkcb_workflow.EDocRFoivWorkFlowType.str_to_uint(input_params[5].get_filled_text());

            #region проверка лицензии
            // The license counts only if the stored key decodes, the CRC of LicensedTo matches the
            // one in the key, the key's expiry is later than DateTime.Now and the VBK-181-OUT
            // option bit is set. With no database connection it always fails.
            bool all_license_is_ok = false;
            if (db_conn != null)
            {
                RCAuthConfig auth_ctx = new RCLocalDbConfig(db_conn).get_current_auth_config();
                if (auth_ctx.EncodedKey != "" && auth_ctx.LicensedTo != "")
                {
                    byte[] pr_crc32 = null;
                    byte[] curr_crc32 = null;
                    DateTime edt = DateTime.MinValue;
                    byte LookupAreaFactor = 0;
                    byte SaveKeyOptions = 0;
                    byte CurrAux = 0;
                    if (CRAuthModel.decode_key2(auth_ctx.EncodedKey, out curr_crc32, out edt, out LookupAreaFactor, out SaveKeyOptions, out CurrAux))
                    {
                        CRAuthModel.my_crc32(auth_ctx.LicensedTo, out pr_crc32);
                        if (CRAuthModel.compare_crc(pr_crc32, curr_crc32))
                        {
                            if (DateTime.Now < edt)
                            {
                                if((SaveKeyOptions & (byte)EnOpLicenseLimit.OP_LIC_LIMIT_VBK_181_OUT) == (byte)EnOpLicenseLimit.OP_LIC_LIMIT_VBK_181_OUT)
                                    all_license_is_ok = true;
                            }
                        }
                    }
                }
            }

            // After a failed license, all inputs are excluded from the recoverer. The run then
            // takes the no-work branch below, returning false with LAST_RULE_RES_NO_NEW_OP.
            if (!all_license_is_ok)
            {
                f_recvr.exclude_all_inputs();
                if (base_utils.add_cache_str(error_messages, "Поток не поддерживается данным типом лицензии!", ref errors_dt))
                {
                    new REventContext(context, ELogLevel.UA_LOG_WARN, "Поток \"ВБК-181 И\" не поддерживается данным типом лицензии!").log();
                }
            }
            #endregion

            // Archiving runs only with a non-empty batch and a valid license.
            if (input_files != null && input_files.Length > 0 && all_license_is_ok)
            {
                CbVbk181OutContext arch_ctx = null;
                try
                {
                    List<RCNotify> notifications = null;
                    f_data.get_active_notificators(out notifications, RCNotifyType.NOTIFY_TYPE_CB_VBK181);

                    DateTime fiph_rep_date = DateTime.MinValue;
                    string stub_err = "";


                    // Only non-УКВБК flows read the trigger file; a trigger error or a missing or
                    // unparsable otch_date aborts the run. For УКВБК the reporting date stays
                    // DateTime.MinValue.
                    if (f_flow.val != RCVbk181FlowType.EVBK181_TYPE_UKVBK)
                    {
                        if (s_proc.get_file_rt_error_status(out stub_err))
                            throw new SystemException(stub_err);

                        fiph_rep_date = xml_utils.read_date_time_type2(s_proc.get_file_var_value("otch_date"));
                        if (fiph_rep_date == DateTime.MinValue)
                            throw new SystemException("В триггерном файле не найдена отчетная дата, либо параметр - не распознан!");
                    }


                    string ko_numb_regn4 = "";
                    string ko_numb_fil = "";

                    // The sender code is split into a registration number and a branch number,
                    // which are passed to arch_next.
                    if (!CbVbk181OutContext.parse_ko_numb_regn4_fil4(input_params[1].get_filled_text(), out ko_numb_regn4, out ko_numb_fil))
                        throw new SystemException("Неправильно задан параметр процедуры - " + input_params[1].get_filled_text());

                    RCSignaContact from_auth_plugin = null;
                    RCSignaContact to_auth_plugin = null;
                    // to_auth_plugin comes from input_params[2] and from_auth_plugin from
                    // input_params[3]; arch_next receives them in that order.
                    to_auth_plugin = f_data.get_scontact_by_strcode(input_params[2].get_filled_text());
                    from_auth_plugin = f_data.get_scontact_by_strcode(input_params[3].get_filled_text());
                    if (to_auth_plugin != null) to_auth_plugin.cache_s_conf(f_data);
                    if (from_auth_plugin != null) from_auth_plugin.cache_s_conf(f_data);
                    if (!from_auth_plugin.compare_conf_ws_other(to_auth_plugin))
                        throw new SystemException("Конфигурации СКЗИ отправителя и получателя - различаются!");
                    arch_ctx = new CbVbk181OutContext(TrGlobal.ProgDataAppDir, db_conn, context, f_flow, notifications);

                    // An unconfigured КО aborts the run before any archive is built.
                    if (arch_ctx.is_config_empty())
                    {
                        string err_mess = "Необходимо настроить все реквизиты КО для данной отчетности через главное окно настроек!";
                        throw new SystemException(err_mess);
                    }

                    context.inc_succ_op_count();
                    context.flush_virtual_events();
                    #region формируем транспортный архив и отправляем его в ЕПВВ
                    if (from_auth_plugin == null || to_auth_plugin == null)
                        throw new SystemException("Не удаётся идентифицировать отправителя получателя в имеющихся СКЗИ.");

                    // Every input is offered to the context, and a refused file is logged. When
                    // file backup is off, the loop stops, res becomes false and the run is marked
                    // as an error, but archives are still built below from the files already
                    // added.
                    for (int i = 0; i < input_files.Length; i++)
                    {
                        string out_src_file;
                        bool is_al = arch_ctx.add_source_doc(input_files[i], out out_src_file);
                        res = true;
                        if (!is_al)
                        {
                            new REventRuleFileError(f_recvr, context, out_src_file, input_files[i]).log();
                            if (!context.get_rule_use_file_backup())
                            {
                                res = false;
                                context.set_last_rule_end_res(RCWorkContext.ELastRuleEndRes.LAST_RULE_RES_WAS_ERROR, out_src_file);
                                break;

                            }
                        }
                    }



                    List<string> fin_to_del = new List<string>();
                    List<string> file_path_list = new List<string>();
                    List<string> backup_src_file_path_list = new List<string>();

                    CbVbk181ResultOpInfoBase out_op_info = null;

                    // Each true return yields one transport archive with its op info and the list
                    // of inputs it consumed; the loop ends when arch_next returns false.
                    while (arch_ctx.arch_next(to_auth_plugin, from_auth_plugin, ko_numb_regn4, ko_numb_fil, f_operreg, out fin_to_del, out out_op_info, fiph_rep_date, s_proc))
                    {
                        out_op_info.get_cached_files_to_backup(out backup_src_file_path_list, out file_path_list);

                        // Archive backups run only when the result mask is set. fill_res_value
                        // expands the mask from the file name and the archive's short name, and
                        // any count other than one resulting path aborts the run.
                        for (int i = 0; i < file_path_list.Count && result.get_filled_text() != ""; i++)
                        {
                            RCRuntimeStore bckp_store = new RCRuntimeStore(Path.GetFileName(file_path_list[i]), "", "", DateTime.Now, out_op_info.get_transfer_arch_short_fname(false));

                            s_proc.fill_res_value(result, RCStrProcessor.EnStrProcType.STR_PROC_TYPE_N_ON_X, 0, bckp_store, false);
                            string[] arch_path_list = null;
                            result.get_rt_values(out arch_path_list);
                            if (arch_path_list.Length != 1)
                                throw new SystemException("Внутрення ошибка выполнения правила");
                            
                            file_utils.safe_copy_file(file_path_list[i], arch_path_list[0], 2);
                            out_op_info.add_res_arch_backup_path(arch_path_list[0]);
                            s_proc.add_result_stat(arch_path_list[0]);
                        }

                        // Source-file backups use result_secondary the same way but are not added
                        // to the result statistics.
                        for (int i = 0; i < backup_src_file_path_list.Count && result_secondary.get_filled_text() != ""; i++)
                        {
                            RCRuntimeStore backup_store = new RCRuntimeStore(Path.GetFileName(backup_src_file_path_list[i]), "", "", DateTime.Now, out_op_info.get_transfer_arch_short_fname(false));

                            s_proc.fill_res_value(result_secondary, RCStrProcessor.EnStrProcType.STR_PROC_TYPE_N_ON_X, 0, backup_store, false);
                            string[] arch_path_list = null;
                            result_secondary.get_rt_values(out arch_path_list);
                            if (arch_path_list.Length != 1)
                                throw new SystemException("Внутрення ошибка выполнения правила");
                            file_utils.safe_copy_file(backup_src_file_path_list[i], arch_path_list[0], 2);
                            out_op_info.add_source_file_backup_path(arch_path_list[0]);
                        }


                        // Runs after both backup loops, so the backup paths recorded above are
                        // already in out_op_info.
                        out_op_info.race_event(context);

                        #region удаляем лишние входные файлы 
                        // Deletion goes through the recoverer's safe delete when file backup is
                        // on, and is direct otherwise; paths that no longer exist are skipped.
                        for (int i = 0; i < fin_to_del.Count; i++)
                        {
                            if (flag_in_files_removed && File.Exists(fin_to_del[i]))
                            {
                                if (context.get_rule_use_file_backup())
                                    f_recvr.make_safe_delete(fin_to_del[i]);
                                else
                                    File.Delete(fin_to_del[i]);

                            }
                        }


                        // One deletion event is generated for the whole list, including paths that
                        // were skipped.
                        REventFileDel.REventFileDel_generate(fin_to_del.ToArray(), context, "");
                        #endregion
                    }  //конец цикла перебора транспортных архивов

                    #endregion


                }
                catch (SystemException ex)
                {
                    // Any SystemException, including those raised above for configuration and
                    // trigger problems, fails the run. Its message becomes the reason text for the
                    // input files and the last rule result.
                    new RexBaseException(ex);
                    res = false;
                    f_recvr.set_input_rule_files_reason_text(ex.Message);

                    context.set_last_rule_end_res(RCWorkContext.ELastRuleEndRes.LAST_RULE_RES_WAS_ERROR, ex.Message);

                }
                finally
                {
                    // Notifications collected by the context are sent on both success and failure,
                    // provided the context was created.
                    if (arch_ctx != null)
                        arch_ctx.send_notifyes();
                }

            }
            else
            {
                //если обработчик файлов сообщил, что нет не заблокированных файлов - то вернем false, чтобы обеспечить задержку между итерациями этого правила
                if (flag_may_block_process)
                {
                    res = false;
                    context.set_last_rule_end_res(RCWorkContext.ELastRuleEndRes.LAST_RULE_RES_NO_NEW_OP, "");
                }
                else
                {
                    res = true;
                }

            }

            s_proc.end_op();

            return res;
        }
    }
}
