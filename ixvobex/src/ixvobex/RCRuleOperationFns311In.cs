/*
 * Implements a workflow rule that takes received 311-P exchange files, either in plain mode or in
 * the SMEV FNS/SFR modes chosen by the third input parameter. It unpacks them through
 * Cb440311InContext and exports the resulting documents to the ABS folder given by the result
 * mask, with an optional backup copy made through the secondary mask. The constructor and
 * post_load_xml fix the three input parameters, load_from_xml and pack_to_xml read and write the
 * rule as XML with matching tag names and "True"/"False" flag text, and init_controls with
 * save_from_controls_childs bind the edit form. try_run works in a fixed order: choose the sorting
 * mode and file enumerator, gather the input files, run the SMEV acknowledgement checks and
 * emulated-request answers, check the license key, unpack inside one database transaction, commit,
 * and then move files, log events and build acknowledgements.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.IO;
using System.Text.Json;

using cb_workflow;
using Npgsql;




namespace ixvobex
{
// правило обработки принятых файлов в формате ФНС по 311-П
internal class RCRuleOperationFns311In : RCRuleOperationBase
 {
  /// <summary>
  /// When false, documents of type DOC_TYPE_311_KVIT_UV are not copied to the ABS folder in
  /// try_run; their temporary files are still deleted and their f_path is not updated. It is set
  /// from form checkbox 3 and stored as the save_izvtub XML element.
  /// </summary>
  bool save_izvtub;

  public RCRuleOperationFns311In() : base()
   {
    op_name_idx=22;

    op_info="FNS311_IN\r\n - обработка файлов по 311-П (+5607-У) на прием\r\nВходные параметры:\r\n параметр 1 - список файлов.\r\n    Тип:Файловый, список.\r\n параметр 2 - банк получатель СКЗИ-абонент.\r\n    Тип:Контакт\r\nРезультат:\r\n    Тип:Файловый, список.\r\n  путь назначения. задаётся\r\n  через <RES_NAME>,<RES_EXT>";

    // входные параметры правила
    input_params=new RCOpArgDescriptor[3];
    // входной список файлов

    input_params[0]=new RCOpArgDescriptor();
    input_params[0].arg_info="входной список файлов. (маска)";
    input_params[0].arg_name="Входной список файлов";
    input_params[0].arg_type=RCOpArgType.OP_ARG_TYPE_FILE;
    input_params[0].is_file_type=true;
    input_params[0].is_list=true;

    input_params[1]=new RCOpArgDescriptor();
    input_params[1].arg_info="абонент-получатель";
    input_params[1].arg_name="абонент-получатель";
    input_params[1].arg_type=RCOpArgType.OP_ARG_TYPE_AB_CRYPT;
    input_params[1].is_file_type=false;
    input_params[1].is_list=false;

    input_params[2]=new RCOpArgDescriptor();
    input_params[2].arg_info="тип входного потока";
    input_params[2].arg_name="тип входного потока";
    input_params[2].arg_type=RCOpArgType.OP_ARG_TYPE_STRING;
    input_params[2].is_file_type=false;
    input_params[2].is_list=false;
    // The default stream type "СВК" matches neither "СМЭВ ФНС" nor "СМЭВ СФР" in try_run, so a new
    // rule runs in plain FNS_IN_SORT_311 mode, which needs a recipient contact and a signing
    // context.
    input_params[2].fill_param_value("СВК");

    // результат
    result=new RCOpArgDescriptor();
    result.arg_info="маска пути файлов назначения";
    result.arg_name="маска пути файлов назначения - задайте маску пути входных файлов для АБС";
    result.arg_type=RCOpArgType.OP_ARG_TYPE_FILE;
    result.is_list=true;

    // вторичный результат
    result_secondary=new RCOpArgDescriptor();
    result_secondary.arg_info="бэкап полученных файлов, маска пути файлов";
    result_secondary.arg_name=@"бэкап полученных файлов, маска пути для сохранения полученных входных файлов";
    result_secondary.arg_type=RCOpArgType.OP_ARG_TYPE_FILE;
    result_secondary.is_list=true;

    // These fields are what pack_to_xml writes, and they are what try_run reads. The is_RO_
    // overrides below return fixed values and do not look at these fields.
    flag_in_files_removed=true;
    flag_may_block_process=true;
   }

  public override void post_load_xml()
   {
    // если запись загружалась из config файла правил обмена прежней версии - делаем апгрейд
    if(input_params.Length==2)
     {
       // загружаем старую версию мета-параметра правила
      RCOpArgDescriptor[] old_parms=input_params;

      // Configs saved with two input parameters are widened to three, keeping the first two
      // descriptors and adding the stream-type descriptor with its default. init_controls indexes
      // input_params[2] without a length check, so this upgrade must run before the form is
      // filled.
      input_params=new RCOpArgDescriptor[3];
      input_params[0]=old_parms[0];
      input_params[1]=old_parms[1];

      input_params[2]=new RCOpArgDescriptor();
      input_params[2].arg_info="тип входного потока";
      input_params[2].arg_name="тип входного потока";
      input_params[2].arg_type=RCOpArgType.OP_ARG_TYPE_STRING;
      input_params[2].is_file_type=false;
      input_params[2].is_list=false;
      input_params[2].fill_param_value("СВК");
     }
   }

  /// <summary>
  /// Returns false whatever flag_may_block_process holds. try_run uses the field itself when there
  /// are no input files.
  /// </summary>
  public override bool is_RO_flag_may_block_process()
   {
    return false; // нет продолжения обработки
   }

  public override bool is_RO_flag_in_files_removed()
   {
    return true; // правило удаляет (перемещает) свои входные файлы
   }

  /// <summary>
  /// A fresh instance first gets the constructor defaults and then receives the base parameters
  /// from copy_base_class_params_from.
  /// </summary>
  public override RCRuleOperationBase create_copy()
   {
    // создаём новый класс - копию
    RCRuleOperationFns311In new_class=new RCRuleOperationFns311In();

    // переносим базовые параметры
    new_class.copy_base_class_params_from(this);

    // save_izvtub belongs only to this class, so it is copied here next to the base-parameter
    // copy.
    new_class.save_izvtub=save_izvtub;

    return new_class;
   }

  // считать запись из XML файла (в конфиге системы)
  public override void load_from_xml(string xml_str)
   {
    // An empty record keeps the constructor defaults, so the check comes before the parameters
    // are cleared.
    if(xml_str.Trim()=="") return; // для новых версий класса в config файле может не быть записей, тогда просто оставляем значения параметров по умолчанию

    // очищаем параметры
    result=null;
    // input_params and result are rebuilt only from the XML. If the record has no
    // RCOpArgDescriptor elements for them, both stay null, and the three-parameter layout then
    // depends on post_load_xml. result_secondary is not cleared here.
    input_params=null;

    //
    // считываем из переданного XML пакета
    //

    XmlDocument xml_input=new XmlDocument();
    StringReader xmlSR=new StringReader(xml_str);
    xml_input.Load(xmlSR);

    // XmlNodeList's indexer returns null for a missing index, so a record without this type's
    // element ends loading at the next line with the parameters already nulled.
    XmlNode curr_node=xml_input.GetElementsByTagName(get_real_type_name())[0];
    if(curr_node==null) return;

    XmlElement el_curr_set=null;
    string  attr1="";

    // список подэлементов
    for(int i=0;i<curr_node.ChildNodes.Count;i++)
     {
      el_curr_set=(XmlElement)curr_node.ChildNodes[i];

      if(el_curr_set.Name=="flag_in_files_removed")
       flag_in_files_removed=(el_curr_set.InnerText=="True");

      if(el_curr_set.Name=="flag_may_block_process")
       flag_may_block_process=(el_curr_set.InnerText=="True");

      if(el_curr_set.Name=="save_izvtub")
       save_izvtub=(el_curr_set.InnerText=="True");

      if(el_curr_set.Name=="RCOpArgDescriptor")
       {
        attr1=el_curr_set.GetAttribute("field_name");

        if(attr1=="input_params")
         {
          RCOpArgDescriptor new_input=null;
          new_input=new RCOpArgDescriptor(el_curr_set.OuterXml);

          // Descriptors are appended in document order, growing the array by one each time. Their
          // XML order therefore sets the parameter indexes that try_run and init_controls use: [0]
          // files, [1] recipient, [2] stream type.
          if(input_params==null)
           {
            input_params=new RCOpArgDescriptor[1];
            input_params[0]=new_input;
           }
          else
           {
            RCOpArgDescriptor[] new_input_params=new RCOpArgDescriptor[input_params.Length+1];

            for(int k=0;k<input_params.Length;k++)
             {
              new_input_params[k]=input_params[k];
             }

            new_input_params[input_params.Length]=new_input;
            input_params=new_input_params;
           }
         }

        // результат правила
        if(attr1=="result")
         {
          result=new RCOpArgDescriptor(el_curr_set.OuterXml);
         }

        // результат правила  - вторичный
        if(attr1=="result_secondary" && result_secondary!=null)
         {
          result_secondary=new RCOpArgDescriptor(el_curr_set.OuterXml);
         }

       }

     }

   }

  // упаковка правила в XML файл (в конфиге системы)
  public override string pack_to_xml(bool hash_mode=false)
   {
    string res="";

    // The root tag is get_real_type_name(), the same name load_from_xml searches for, so a packed
    // record loads back into this class.
    res="<"+this.get_real_type_name()+">\r\n";

    res+="<flag_in_files_removed>"+this.flag_in_files_removed.ToString()+"</flag_in_files_removed>\r\n";

    res+="<flag_may_block_process>"+this.flag_may_block_process.ToString()+"</flag_may_block_process>\r\n";

    // Written as bool.ToString ("True"/"False") so that load_from_xml's string comparison restores
    // it.
    res+="<save_izvtub>"+this.save_izvtub.ToString()+"</save_izvtub>\r\n";

    // входной параметр(ы)
    if(input_params!=null)
     {
      for(int i=0;i<input_params.Length;i++)
       {
        // Each descriptor is tagged with the field name "input_params", and load_from_xml appends
        // descriptors with that tag in this same order.
        res+=input_params[i].pack_to_xml("input_params",hash_mode);
        res+="\r\n";
       }
     }

    // параметр результата
    if(result!=null)
     {
      res+=result.pack_to_xml("result",hash_mode);
      res+="\r\n";
     }

    // параметр вторичного результата
    if(result_secondary!=null)
     {
      res+=result_secondary.pack_to_xml("result_secondary",hash_mode);
      res+="\r\n";
     }

    res+="</"+this.get_real_type_name()+">\r\n";

    return res;
   }

  // инициализация элементов управления на форме правила
  public override void init_controls(CFormRuleOpEdit op_form)
   {
    op_form.Text=get_sdt_form_capture(op_form.op_n_pos);

    // инициализация геометрии для стандартных элементов управления
    op_form.init_base_geometry(0);

    // заполнение панели элементов доп.параметров
    op_form.fill_extra_params_panel();

    // 1-й входной параметр
    op_form.fill_input_agr_ctrl(input_params[0],1);
    // 2-й входной параметр
    op_form.fill_input_agr_ctrl(input_params[1],2);

    // The third parameter is filled from the choice list returned by
    // FnsWorkFlow.enum_ens_311_out_es_sorting_str_list. Its selected text is what try_run compares
    // with "СМЭВ ФНС" and "СМЭВ СФР".
    op_form.fill_input_agr_ctrl(input_params[2],3,false,false,false,FnsWorkFlow.enum_ens_311_out_es_sorting_str_list());

    // Checkbox 3 shows save_izvtub. save_from_controls_childs reads the same index back into the
    // field.
    op_form.fill_input_cb(3,"Выгружать в папку АБС квитанции ТУ БР",save_izvtub,true);

    // заполнение результата
    op_form.fill_result_panel(result);

    // заполнение вторичного результата
    op_form.fill_result_secondary_panel(result_secondary);
   }

  /// <summary>
  /// Only save_izvtub is taken from the form here, from checkbox 3, and the method always reports
  /// success.
  /// </summary>
  public override bool save_from_controls_childs(CFormRuleOpEdit op_form, byte func1, byte func2, byte func3, PsDb db_conn, RCRule p_rule)
   {
    // входные параметры

    op_form.get_input_cb(3,ref save_izvtub);

    return true;
   }

  public override bool try_run(RCWorkContext context,
                               RCStrProcessor s_proc,
                               RCFileRecoverer f_recvr,
                               bool is_background_mode)
   {
    bool res=false;

    // It is paired with s_proc.end_op() just before the method returns.
    s_proc.reset_for_new_op();
    EFns311OptInArchSorting FnsSortType=EFns311OptInArchSorting.FNS_IN_SORT_311;

    // The length guard lets a two-parameter rule run in plain mode. Any text other than the two
    // SMEV strings, the default "СВК" included, leaves FNS_IN_SORT_311.
    if(input_params.Length>2)
     {
      string Fs=input_params[2].get_filled_text();
      if(Fs=="СМЭВ ФНС")
       {
        FnsSortType=EFns311OptInArchSorting.FNS_IN_SORT_311_SMEV_FNS;
       }

      if(Fs=="СМЭВ СФР")
       {
        FnsSortType=EFns311OptInArchSorting.FNS_IN_SORT_311_SMEV_FSR;
       }

     }

    RCFileEnumerator project_file_enum;

    project_file_enum=new Cb440InFileEnumerator(); // пока заглушка

    // конекшин
    PsDb db_conn=context.get_db_con();


    // параметры FNS-конфигурации
    RCLocalDbConfig loc_dp=new RCLocalDbConfig(db_conn);
    RCFnsConfig fns_conf=loc_dp.get_current_fns311440_config();
    // The SMEV config is needed even in plain mode, because the next condition reads its zip-mode
    // flags only when a SMEV sort type is selected.
    RCSmev311Config smev_311_conf=loc_dp.get_current_smev_311_config(false);

    // конфигурация, датапроцессор - конфигурации ФНС
    Cb311InSmevFileEnumerator smev_prj_file_enum=null;
    // The SMEV enumerator replaces the default one only for a SMEV mode whose zip mode is off. For
    // example, SMEV_FNS with get_fns_zip_mode true keeps Cb440InFileEnumerator, and
    // smev_prj_file_enum stays null, which skips every SMEV step below.
    if((FnsSortType==EFns311OptInArchSorting.FNS_IN_SORT_311_SMEV_FNS && !smev_311_conf.get_fns_zip_mode)
        ||
        ((FnsSortType==EFns311OptInArchSorting.FNS_IN_SORT_311_SMEV_FSR && !smev_311_conf.get_sfr_zip_mode)))
     {
       smev_prj_file_enum=new Cb311InSmevFileEnumerator(FnsSortType,
                                                        smev_311_conf,
                                                        fns_conf,
                                                        context.get_rule_is_temporary(),
                                                        context.get_rule_is_single_call(),
                                                        is_background_mode,
                                                        context.get_curr_rule_id_long()                                                        );

       // Copies the database flag for SMEV request event monitoring into the enumerator before it
       // is used.
       smev_prj_file_enum.smev_req_monitor=RCLocalDbConfig.get_smev_req_disp_evt_monitoring_on(db_conn);

       project_file_enum=smev_prj_file_enum;
     }

    // запрос входного списка файлов и запуск процесса
    if(!is_background_mode)
     s_proc.fill_input_runtime_values(input_params,
                                      get_op_name(),
                                      flag_in_files_removed,
                                      flag_may_block_process,
                                      f_recvr,
                                      null,
                                      project_file_enum);
    else clear_input_params();

    string[] source_files; // массив путей исходных файлов
    input_params[0].get_rt_values(out source_files); // путп к файлу или файлам



    // фильтр правила
    RCfData param_data=context.get_f_data();
    RCSignaContact curr_abon_r=null;
    RCSignaContext sign_code=null;

    // A recipient contact and its signing config are resolved only in plain mode. The SMEV modes
    // keep curr_abon_r and sign_code null, and the null check later applies only to plain mode.
    if(FnsSortType==EFns311OptInArchSorting.FNS_IN_SORT_311)
     {
      curr_abon_r=param_data.get_scontact_by_strcode(input_params[1].get_filled_text());
      curr_abon_r?.cache_s_conf(param_data);
     }

    List<RCNotify> active_notificators;
    // The active 311 notifiers are passed to the SMEV acknowledgement check context and to the
    // unpacking context.
    param_data.get_active_notificators(out active_notificators, RCNotifyType.NOTIFY_TYPE_FNS_311);

    List<REventRuleFileError> events_data=new List<REventRuleFileError>();
    List<REventRuleFileErrorFns440In> events_data_new=new List<REventRuleFileErrorFns440In>();

    // Despite its name, true here means extended processing is refused: the try block throws while
    // it is still true. It starts true, so an empty EncodedKey leaves it true.
    bool core_set_ok=true;

    RCAuthConfig auth_conf=new RCLocalDbConfig(db_conn).get_current_auth_config();

    if(auth_conf.EncodedKey!="")
     {
      byte[] s_keys;
      DateTime end_date_time;
      byte ext_mask_api;

      // Only a key that decodes and has bit 0x4 of its extension mask set clears the flag.
      if(CRAuthModel.decode_key(auth_conf.EncodedKey,out s_keys,out end_date_time,out ext_mask_api))
       if((ext_mask_api & 0x4)>0) core_set_ok=false;

      byte[] crc32_key;
      CRAuthModel.my_crc32(auth_conf.LicensedTo,out crc32_key);
      // A CRC of LicensedTo that differs from the decoded key bytes, or an end date already
      // reached, sets the flag back to true, so all three conditions must hold for processing to
      // go on.
      if(!CRAuthModel.compare_crc(crc32_key,s_keys))
       {
        core_set_ok=true;
       }

      if(DateTime.Now>=end_date_time) core_set_ok=true;



     }

    bool pack_of_emul;

    pack_of_emul=false;

    if(smev_prj_file_enum!=null)
     {
     // проверка статуса бэк-офисной квитанции и ответного сообщения
     SortedList<string,Cb311InSmevFileEnumerator.CbaKvit311Response> svsch_data_list;
     SortedList<string,Cb311InSmevFileEnumerator.CbaRejectResponse> reject_data_list;

     // Acknowledgement and rejection responses are checked only when the enumerator reports that
     // it has some. The look-back depth comes from the FNS config, and statistics are flushed
     // right after.
     if(smev_prj_file_enum.get_kvit_response_list(out svsch_data_list,out reject_data_list))
      {
      // новый объект контекста проверки подтверждений
       Cb311FnsSmevKvitContext note_check_context=new Cb311FnsSmevKvitContext(db_conn);
       note_check_context.set_notify_list(active_notificators);
       note_check_context.check_new_kvits_on_svsch_response(svsch_data_list,reject_data_list,fns_conf.ex_sett_smev_ack_analyze_depth_days);
       note_check_context.flush_note_stat_data();
      }

     smev_prj_file_enum.check_on_notifyes(db_conn);

     // Any pending emulated FNS or SFR request sets pack_of_emul. This lets the rule run with no
     // input files, because the condition below also accepts it.
     if(smev_prj_file_enum.emul_in_fns_request.Count>0 ||
        smev_prj_file_enum.emul_in_sfr_request.Count>0
      )
      {
       pack_of_emul=true;
      }

     // новый объект контекста исходящей папки
     CbSmevDirOutContext smev_out_dir_context=new CbSmevDirOutContext(db_conn,FnsSortType,null);
     // The outgoing SMEV folder check runs on every SMEV pass, whether or not there are files to
     // process.
     smev_out_dir_context.check_dir();
    }

    // With non-short-circuit "|" both sides are evaluated. Processing starts when there is at
    // least one source file or at least one emulated request.
    if((source_files!=null && source_files.Length>0) | pack_of_emul)
    {
    NpgsqlTransaction transact=null;

    try
     {
      // The success counter is increased before the license and recipient checks, so it also
      // counts runs that then throw.
      context.inc_succ_op_count();

      context.flush_virtual_events(); // очищаем список виртуальных событий

      if(core_set_ok)
       {
        throw new SystemException("Расширенные функции обработки по П440/311 не поддерживаются ключом лицензии!");
       }

      if(FnsSortType==EFns311OptInArchSorting.FNS_IN_SORT_311 && curr_abon_r==null)
       {
        throw new SystemException("Не удаётся идентифицировать получателя в имеющихся СКЗИ.");
       }

      // One unpacking context collects the source archives, unpacks them, lists the result files,
      // holds runtime errors and builds acknowledgements for the rest of the run.
      Cb440311InContext arch_es_tran=new Cb440311InContext(db_conn,
                                                           TrGlobal.ProgDataAppDir,
                                                           EFnsVolumeType.FNS_VOLUME_311,
                                                           EFns440OptInArchSorting.FNS_IN_SORT_440,
                                                           FnsSortType);


      arch_es_tran.set_notify_list(active_notificators);

      if(FnsSortType==EFns311OptInArchSorting.FNS_IN_SORT_311)
       {
       // разбираемся с подписью
       string err_text="";
       // Only reached in plain mode, where curr_abon_r was checked for null just above. A contact
       // whose signing config is missing stops the run.
       RCSignaConf abon_conf=curr_abon_r.get_s_conf_ptr();

       if(abon_conf==null)
        {
         string tt=@"arch_tran_tmp - NULL pointer SC-conf";
         throw new SystemException(tt);
        }

       sign_code=new RCSignaContext();
       sign_code.init_sign_local(abon_conf,out err_text);
       }
      else sign_code=null;

      // если функция расширенного режима - готовим Ack-и и квитки 311-П на эмулированные входные - Response на очереди
      if(smev_prj_file_enum!=null && pack_of_emul)
       {
        string err_log;
        bool is_data_ok_res;
        string para_name;

        // Only the emulated list that matches the sort type is answered. In SMEV_FNS mode any SFR
        // entries are left alone here, and the reverse holds for SMEV_FSR.
        if(FnsSortType==EFns311OptInArchSorting.FNS_IN_SORT_311_SMEV_FNS && smev_prj_file_enum.emul_in_fns_request.Count>0)
         {
          for(int i=0;i<smev_prj_file_enum.emul_in_fns_request.Count;i++)
           {
            is_data_ok_res=arch_es_tran.create_out_cba_ack_emul(smev_prj_file_enum.emul_in_fns_request[i],out err_log);

            para_name="ФНС";

            // A message from create_out_cba_ack_emul is logged at the default level when the call
            // succeeded and at error level when it failed. An empty message logs nothing.
            if(err_log!="")
             {
            // создаём события из полученной строки
            // статус нулевой только для квитковых текстов
             if(is_data_ok_res)
              {
              new REventContext(context,@"Формирование ответа на эмуляционный-Request - "+para_name,err_log).log();
             }
            else
             {
              new REventContext(context,ELogLevel.UA_LOG_ERROR,@"Формирование ответа на эмуляционный-Request "+para_name,err_log).log();
              }
             }
           }

         }

        if(FnsSortType==EFns311OptInArchSorting.FNS_IN_SORT_311_SMEV_FSR && smev_prj_file_enum.emul_in_sfr_request.Count>0)
         {
          for(int i=0;i<smev_prj_file_enum.emul_in_sfr_request.Count;i++)
           {
            is_data_ok_res=arch_es_tran.create_out_cba_ack_emul(smev_prj_file_enum.emul_in_sfr_request[i],out err_log);

            para_name="СФР";

            if(err_log!="")
             {
              // создаём события из полученной строки
              // статус нулевой только для квитковых текстов
              if(is_data_ok_res)
               {
                new REventContext(context,@"Формирование ответа на эмуляционный-Request - "+para_name,err_log).log();
               }
              else
               {
                new REventContext(context,ELogLevel.UA_LOG_ERROR,@"Формирование ответа на эмуляционный-Request "+para_name,err_log).log();
               }
             }
           }

         }

       }

      // цикл добавления файлов по 311П в контекст распознавания
      if(source_files==null) source_files=new string[0];
      // A source that cannot be added does not stop the run. Its error event is kept and logged
      // only after the commit.
      for(int i=0;i<source_files.Length;i++)
       {
        string err_log;
        string fns_code;

        if(!arch_es_tran.add_source_arch(source_files[i], out err_log,i,out fns_code))
         {
          REventRuleFileError add_s_report=new REventRuleFileError(f_recvr,context,err_log,source_files[i]);
          events_data.Add(add_s_report);
         }
       }

      // The transaction starts after the sources are added and covers unpacking and the per-file
      // path updates. It is committed below, or rolled back in finally if an exception occurs
      // first.
      transact=db_conn.begin_transaction(false);

     // список вновь созданных файлов

      List<CbDocEvtParams> new_docs_pars;
      // Unpacking repeats while unpack_tran_tmp311 returns true. Each pass that produces new
      // documents logs one REventFnsFileOut for them.
      while(arch_es_tran.unpack_tran_tmp311(sign_code,curr_abon_r,out new_docs_pars,context))
       {
        if(new_docs_pars.Count>0)
         {
          REventFnsFileOut evt_req_doc=new REventFnsFileOut(context,this,new_docs_pars);
          evt_req_doc.log();
         }

       }

      // получение протокола извещений-о-получении
      List<string> res_paths=new List<string>();
      List<string> res_paths_secondary=new List<string>();
      List<string> evt_description=new List<string>();
      List<int> res_steps=new List<int>();

      string t_xml_file_path;
      string t_xml_file_name;
      FnsDocRequistes t_xml_doc_atr;

      SortedList<long,FnsTranRequisites> req_tran_alg_list=new SortedList<long, FnsTranRequisites>();

      int step_res;
      // The four lists res_paths, res_steps, res_paths_secondary and evt_description get exactly
      // one entry per result file. They stay index-aligned for the copy loop after the commit.
      while(arch_es_tran.get_next_file_to_result(
                   out t_xml_file_path,
                   out t_xml_file_name,
                   out t_xml_doc_atr,
                   out step_res))
       {
        string short_file_name=Path.GetFileName(t_xml_file_path); // короткое имя файла с расширением

        string root_ref="";

       if(t_xml_doc_atr.tran_file_data!=null)
         {
          root_ref=t_xml_doc_atr.tran_file_data.short_f_name_woe;

          // Transport requisites are kept once per tr_id, and only when tr_id is positive and both
          // SMEV ids are non-empty. A second file from the same transport is not added again, so
          // each transport gets one acknowledgement later.
          if(t_xml_doc_atr.tran_file_data.tr_id>0 && t_xml_doc_atr.tran_file_data.smev_client_id!="" && t_xml_doc_atr.tran_file_data.smev_zapros_id!="")
           {
            if(!req_tran_alg_list.ContainsKey(t_xml_doc_atr.tran_file_data.tr_id))
             {
              req_tran_alg_list.Add(t_xml_doc_atr.tran_file_data.tr_id,new FnsTranRequisites(t_xml_doc_atr.tran_file_data));
             }
           }

         }

        // para_store supplies the file name, document name, number, date and root reference that
        // fill the result mask for this file.
        RCRuntimeStore para_store=new RCRuntimeStore(short_file_name,
                                         t_xml_doc_atr.root_doc_name,
                                         t_xml_doc_atr.nalog_number,t_xml_doc_atr.root_doc_date,root_ref);

        s_proc.fill_res_value(result,RCStrProcessor.EnStrProcType.STR_PROC_TYPE_N_ON_X,0,para_store,false);



        string[] result_path_s;
        result.get_rt_values(out result_path_s);

        // The result mask must resolve to exactly one path per file. Zero or several paths abort
        // the whole run.
        if(result_path_s.Length!=1)
         {
          throw new SystemException("Внутрення ошибка выполнения правила");
         }

        string out_file_name=short_file_name;
        // Only the directory of the resolved path is used, and the file keeps its own short name.
        // A mask resolving to C:\out\x.xml puts the file a.xml at C:\out\a.xml.
        string out_file_dir=file_utils.get_directory_name(result_path_s[0]);
        if(!Directory.Exists(out_file_dir))
         {
          throw new SystemException(@"Путь для выгрузки файлов не найден (проверте правильность указания папок выгрузки):"+out_file_dir);
         }

       string out_file_path=Path.Combine(out_file_dir,out_file_name);

       res_paths.Add(t_xml_file_path);
       res_steps.Add(step_res);
       // An empty destination marks the file as not exported. The copy loop then only deletes it
       // and logs the event without a folder.
       if(t_xml_doc_atr.doc_type==EDocFoivType.DOC_TYPE_311_KVIT_UV && !save_izvtub)
        {
         out_file_path="";
        }
       res_paths_secondary.Add(out_file_path);
       string desc_event=@" получен """+t_xml_doc_atr.str_doc_req+@""" - "+t_xml_doc_atr.short_file_name;
       evt_description.Add(desc_event);

       // f_path stores the destination directory, not the full file path, and only for files that
       // will be exported.
       if(out_file_path!="") db_conn.do_command_query_par(@"UPDATE s_fns_files SET f_path = :param01 WHERE file_id="+t_xml_doc_atr.get_db_id().ToString(),new string[]{Path.GetDirectoryName(out_file_path)},true,true);

       // формируем и копируем накопительный файл вторичного результата
       if(result_secondary.get_filled_text()!="" && t_xml_doc_atr.doc_type!=EDocFoivType.DOC_TYPE_311_KVIT_UV)
        {
         s_proc.fill_res_value(result_secondary,RCStrProcessor.EnStrProcType.STR_PROC_TYPE_N_ON_X,0,para_store,false);

         result_secondary.get_rt_values(out result_path_s);

         if(result_path_s.Length!=1)
          {
           throw new SystemException("Внутренняя ошибка выполнения правила");
          }

         string out_file_name_secondary=short_file_name;
         string out_file_dir_secondary=file_utils.get_directory_name(result_path_s[0]);
         if(!Directory.Exists(out_file_dir_secondary))
          {
            throw new SystemException(@"Путь для выгрузки файлов не найден (проверте правильность указания папок выгрузки):"+out_file_dir_secondary);
          }

         string out_file_path_secondary=Path.Combine(out_file_dir_secondary,out_file_name_secondary);

         file_utils.safe_copy_file(t_xml_file_path,out_file_path_secondary,arch_es_tran.get_file_copy_tr_count());
         // As with f_path, f_path_reserv receives the backup directory.
         db_conn.do_command_query_par(@"UPDATE s_fns_files SET f_path_reserv = :param01 where file_id="+t_xml_doc_atr.get_db_id().ToString(),new string[]{Path.GetDirectoryName(out_file_path_secondary)},true,false);

        }


       // добавим нового адреса файла в статистику
       if(out_file_path!="") s_proc.add_result_stat(out_file_path);

       // выставим признак успешной работы правила
       res=true;
       }

      // очень важно закоммитить транзакцию после получения файлов по принятым
      // арх. ЭС
      // потому как в функции отметки архива как полностью получен запускают
      // триггерную проверку полноты получения всех файлов по ПТУ
      // и если транзакция открыта, полученные изменения не будут видны в
      // триггерной проверке и отправка ПТУ запустится слишком поздно!!!
      db_conn.get_seq_and_incr("fns311_state_seq",false);
      // The sequence call and the commit happen before any events are logged or files are moved.
      db_conn.commit_transaction(transact);

      // Clearing the reference stops the finally block from rolling back a transaction that has
      // already been committed.
      transact=null;


      // вывод исключений
      arch_es_tran.get_runtime_errors(context,f_recvr,out events_data_new);

      // Add errors collected before the transaction are logged first, then the runtime errors
      // reported by the unpacking context.
      for(int i=0;i<events_data.Count;i++)
       {
        events_data[i].log();
       }

      for(int i=0;i<events_data_new.Count;i++)
       {
        events_data_new[i].log();
       }

      // Source files are deleted only when at least one result file was produced. Each is taken
      // out of the recoverer's inputs before deletion, and files already gone are skipped.
      if(res)
       for(int i=0;i<source_files.Length;i++)
        {
       // убираем успешно обработанные файлы правила из дерева
       if(File.Exists(source_files[i]))
        {
         f_recvr.exclude_from_inputs(source_files[i]);
         File.Delete(source_files[i]);
        }
        }

      // события - удалены файлы
      if(res) REventFileDel.REventFileDel_generate(source_files,context,"");

      // копирование интересующих нас выходных файлов
      // в папки назначения
      for(int i=0;i<res_paths.Count;i++)
         {

        // The info message is logged once, before the first file is copied.
        if(i==0)
         new REvent(ELogLevel.UA_LOG_INFO,ELogType.UA_LOGT_SYSTEM,
                    "Копируем входные файлы по 311П в папку назначения...","").log();

           // Each file has its own try, so a failure on one file is logged and the loop goes on
           // with the next.
           try
            {

      // если каталог назначения ""
      bool is_copyed=true;
      if(res_paths_secondary[i]!="")
 {
             is_copyed=file_utils.safe_copy_file(res_paths[i],res_paths_secondary[i],arch_es_tran.get_file_copy_tr_count());
 }

             // After a successful copy, or when the file is not exported, the temporary file is
             // deleted. After a failed copy it is kept and passed with its step to
             // process_file_copy_error.
             if(is_copyed)
             {
              File.Delete(res_paths[i]);

              // выгрузка квитка в папку - адаптер ТУ
              // задаём регистрацию события окончательного разбора
              if(res_paths_secondary[i]!="")
               {
                REvent new_in=new REvent(ELogLevel.UA_LOG_INFO,ELogType.UA_LOGT_USER,evt_description[i]+@"...",evt_description[i]+".\r\nФайл выгружен в папку: "+Path.GetDirectoryName(res_paths_secondary[i]));

                new_in.set_context_params(context);
                new_in.log();
               }
              else
               {
                REvent new_in=new REvent(ELogLevel.UA_LOG_INFO,ELogType.UA_LOGT_USER,evt_description[i],evt_description[i]);
                new_in.set_context_params(context);
                new_in.log();
               }
             }
            else
             {
              // ошибка копирования файла
              string errText=@"Ошибка копирования файла в папку для АБС, не удалось скопировать файл по пути "+res_paths_secondary[i];
              REventRuleFileErrorFns440In err_file_evt;
              arch_es_tran.process_file_copy_error(errText,res_paths[i],res_steps[i],context,f_recvr, out err_file_evt);

              if(err_file_evt!=null)
               {
                err_file_evt.log();
               }
             }

            }
           catch(System.Exception ex)
            {new REvent(ex).log();}



      }

        // цикл по Request-Id в списке запросов на выгрузку Ack-ов
        for(int i=0;i<req_tran_alg_list.Keys.Count;i++)
         {
          // Acknowledgements are built once per stored transport, in ascending tr_id order, after
          // all files have been handled.
          if(i==0)
           new REvent(ELogLevel.UA_LOG_INFO,ELogType.UA_LOGT_SYSTEM,
                    "Формируем ответные сообщения-подтверждения для адаптера-СМЭВ...","").log();

          long tr_id=req_tran_alg_list.Keys[i];
          arch_es_tran.create_out_cba_ack(req_tran_alg_list[tr_id]);
         }


      // Temporary files are cleared and statistics flushed only after the acknowledgements,
      // because these steps use the unpacking context's data.
      arch_es_tran.clear_tmp_files();
      arch_es_tran.flush_note_stat_data();

      // Reaching this point makes the rule succeed even when no result file was produced.
      res=true;
     }
    catch(SystemException ex)
     {
      // The exception is wrapped in RexBaseException and not rethrown. The rule result becomes
      // false, and the message goes to the input files and the work context.
      new RexBaseException(ex);

      res=false;

      f_recvr.set_input_rule_files_reason_text(ex.Message);

      context.set_last_rule_end_res(RCWorkContext.ELastRuleEndRes.LAST_RULE_RES_WAS_ERROR,ex.Message);
     }
    finally
     {
      // Not null only when an exception happened between begin_transaction and the commit, so
      // uncommitted unpacking changes are undone.
      if(transact!=null)
       {
        db_conn.rollback_transaction(transact, true);
       }

      // The signing context exists only in plain mode. It is closed on both the success path and
      // the error path.
      if(sign_code!=null)
       {
        sign_code.close_all();
        sign_code=null;
       }

     } // finally
    }
    else
     {
      // With no files and no emulated requests, a rule whose flag_may_block_process is true
      // reports LAST_RULE_RES_NO_NEW_OP and returns false. Otherwise the rule simply succeeds.
      if(this.flag_may_block_process)
       {
        res=false;  // считаем, что ошибка выполнения (нет продолжения разбора обмена при отсутствии входных файлов)
        context.set_last_rule_end_res(RCWorkContext.ELastRuleEndRes.LAST_RULE_RES_NO_NEW_OP,"");
       }
        else res=true;
     }

      s_proc.end_op();

      return res;
   }
 }
}
