// Пакет для отправки файлов ВПБР


#pragma warning disable 162

using lkcb_workflow;
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using System.Windows.Forms;

using System.Security.Cryptography.X509Certificates;

namespace ixvobex
{
  /// <summary>
  /// Rule operation that sends report files in a transport container. It reorders the input list so
  /// the .xml files come first, and builds a signed and encrypted container for each .xml through
  /// CbMpsoDeltaOutContext. It then records the document, its attachments and the container in
  /// s_files, s_files_ext, s_files_atts, s_tr_files and s_files2tr. Finally it deletes the inputs.
  /// </summary>
  class RCRuleOperationMPSODeltaOut : RCRuleOperationBase
  {

    /// <summary>
    /// Copied into op_name_idx by the constructor, and create_copy re-runs that constructor, so
    /// every instance and copy carries the same index.
    /// </summary>
    public const int OP_NAME_INDEX = 35;

    public RCRuleOperationMPSODeltaOut()
    {

      op_name_idx = OP_NAME_INDEX;

      op_info = "MPSO_DELTA_OUT" + "\r\n" +
        " - упаковка нескольких xml файлов в транспортном конверте и отправка на ЕПВВ" + "\r\n" +
        "Входные параметры:" + "\r\n" +
        " параметр 1 - список файлов." + "\r\n" +
        "    Тип:Файловый, список." + "\r\n"
        + " параметр 2 - отправитель_тк (пример \"КО.9999/1\")." + "\r\n"
          + "    Тип:строковый." + "\r\n"
        + " параметр 3 - сертификат подписи 1." + "\r\n"
          + "    Тип:Контакт." + "\r\n"
        + " параметр 4 - сертификат подписи 2." + "\r\n"
          + "    Тип:Контакт." + "\r\n"
        + " параметр 5 - отправитель СКЗИ-абонент (шифрование)." + "\r\n"
          + "    Тип:Контакт" + "\r\n"
        + " параметр 6 - получатель СКЗИ-абонент (шифрование) ." + "\r\n"
          + "    Тип:Контакт" + "\r\n"
        + "Результат:" + "\r\n" +
        "    Тип:Файловый, список." + "\r\n" +
        "  путь назначения. задаётся" + "\r\n" +
        "  через <RES_NAME>,<RES_EXT>";

      // входные параметры
      input_params = new RCOpArgDescriptor[7];
      // A list-type file parameter: after fill_input_runtime_values in try_run, get_rt_values
      // turns the mask into the array of matched paths.
      input_params[0] = new RCOpArgDescriptor();
      input_params[0].arg_info = "входной список файлов. (маска)";
      input_params[0].arg_name = "Входной список файлов";
      input_params[0].arg_type = RCOpArgType.OP_ARG_TYPE_FILE;
      input_params[0].is_file_type = true;
      input_params[0].is_list = true;

      // Filled text is passed unchanged to export_tk_doc_sign as sender_tk.
      input_params[1] = new RCOpArgDescriptor();
      input_params[1].arg_info = "отправитель_тк (Пример \"КО.9999/1\" )";
      input_params[1].arg_name = "отправитель_тк";
      input_params[1].arg_type = RCOpArgType.OP_ARG_TYPE_STRING;
      input_params[1].is_file_type = false;
      input_params[1].is_list = false;

      // Parameters 2 to 5 are resolved in try_run by get_crypto_contact_by_strcode. Only the two
      // signers must resolve; a missing signer raises an exception inside the try block.
      input_params[2] = new RCOpArgDescriptor();
      input_params[2].arg_info = "подписант 1 (КриптоПро)";
      input_params[2].arg_name = "подписант 1";
      input_params[2].arg_type = RCOpArgType.OP_ARG_TYPE_AB_CRYPT;
      input_params[2].is_file_type = false;
      input_params[2].is_list = false;

      input_params[3] = new RCOpArgDescriptor();
      input_params[3].arg_info = "подписант 2 (КриптоПро)";
      input_params[3].arg_name = "подписант 2";
      input_params[3].arg_type = RCOpArgType.OP_ARG_TYPE_AB_CRYPT;
      input_params[3].is_file_type = false;
      input_params[3].is_list = false;

      input_params[4] = new RCOpArgDescriptor();
      input_params[4].arg_info = "отправитель в шифровании (КриптоПро)";
      input_params[4].arg_name = "отправитель";
      input_params[4].arg_type = RCOpArgType.OP_ARG_TYPE_AB_CRYPT;
      input_params[4].is_file_type = false;
      input_params[4].is_list = false;

      input_params[5] = new RCOpArgDescriptor();
      input_params[5].arg_info = "получатель в шифровании (КриптоПро)";
      input_params[5].arg_name = "получатель";
      input_params[5].arg_type = RCOpArgType.OP_ARG_TYPE_AB_CRYPT;
      input_params[5].is_file_type = false;
      input_params[5].is_list = false;

      // Its filled text is read as the algorithm name and handed to export_tk_doc_sign.
      // init_controls offers the names from RCCryptoContext.get_avail_crypto_algs for
      // autocompletion.
      input_params[6] = new RCOpArgDescriptor();
      input_params[6].arg_info = "алгоритм шифрования";
      input_params[6].arg_name = "алгоритм шифрования";
      input_params[6].arg_type = RCOpArgType.OP_ARG_TYPE_STRING;
      input_params[6].is_file_type = true;
      input_params[6].is_list = true;

      // выходной параметр

      result = new RCOpArgDescriptor();
      result.arg_info = "маска файла пути назначения ";
      result.arg_name = "маска файла пути назначения";
      result.arg_type = RCOpArgType.OP_ARG_TYPE_FILE;
      result.is_list = true;

      // With flag_in_files_removed, inputs are deleted after a successful pass. With
      // flag_may_block_process, an empty input list returns false with LAST_RULE_RES_NO_NEW_OP
      // instead of true.
      flag_in_files_removed = true;
      flag_may_block_process = true;


    }


    /// <summary>
    /// Upgrades an operation loaded from XML with fewer than seven parameters by appending the
    /// algorithm descriptor.
    /// </summary>
    public override void post_load_xml()
    {

      int v_count = 7;

      // Arrays that already hold seven or more entries are left as loaded, including any extra
      // entries.
      if (input_params.Length >= v_count) return;

      RCOpArgDescriptor[] a = new RCOpArgDescriptor[v_count];

      // Indices 0 to 5 are copied from the loaded array, so it must hold at least six entries.
      // Example: six loaded descriptors give a[0..5] copied, and a fresh algorithm descriptor is
      // placed at a[6].
      for (int i = 0; i < v_count; i++)

        if (i < v_count - 1)

          a[i] = input_params[i];

        else
        {
          a[v_count - 1] = new RCOpArgDescriptor();
          a[v_count - 1].arg_info = "алгоритм шифрования";
          a[v_count - 1].arg_name = "алгоритм шифрования";
          a[v_count - 1].arg_type = RCOpArgType.OP_ARG_TYPE_STRING;
          a[v_count - 1].is_file_type = true;
          a[v_count - 1].is_list = true;
        }

      input_params = a;

    }

    /// <summary>
    /// Fixed answer for this operation, independent of the flag fields set in the constructor.
    /// </summary>
    public override bool is_RO_flag_may_block_process()
    {
      return false;
    }

    /// <summary>
    /// Fixed answer for this operation, independent of the flag fields set in the constructor.
    /// </summary>
    public override bool is_RO_flag_in_files_removed()
    {
      return false;
    }

    /// <summary>
    /// The new instance starts from the constructor defaults, with all seven descriptors.
    /// copy_base_class_params_from then overwrites them with this instance's base parameters.
    /// </summary>
    public override RCRuleOperationBase create_copy()
    {
      RCRuleOperationMPSODeltaOut op_new = new RCRuleOperationMPSODeltaOut();
      op_new.copy_base_class_params_from(this);
      return op_new;
    }


    // проверка, после выбора кода операции.
    // возвращает: true - проверка прошла успешно
    //             false - была ошибка проверки, нельзя обавлять операцию.
    // если false, err_msg содержит сообщение об ошибке.
    public override bool check_after_select(out String err_msg, PsDb db)
    {
      // With a null db both checks are skipped and the operation is accepted.
      err_msg = "";

      if (db != null)
      {
        if (!RCP5UpdaterTr.is_rc_tran_module_exists(db, false))
        {
          err_msg = "База данных не обновлена для работы с транспортным модулем!";
          return false;
        }

        RCP5AccMapConfig config =
          new RCLocalDbConfig(db).get_current_p5_acc_map_config();
        bool is_err = false;
        bool res_found = false;
        // Only is_err decides the outcome. res_found is ignored, so a lookup that finds nothing
        // but reports no error still passes.
        config.get_node_id_for_otch_type(db, 3002u,
                out res_found, out is_err, false);
        if (is_err)
        {
          err_msg = "Необходимо настроить учетные записи ВПБР-клиента!";
          return false;
        }

      }

      return true;

    }

    /// <summary>
    /// Builds the edit form. Parameters 3 to 6 are contacts: they are set read-only with their file
    /// button enabled, while parameters 1, 2 and 7 are plain editable fields.
    /// </summary>
    public override void init_controls(CFormRuleOpEdit op_form)
    {

      // ярлык окна
      op_form.Text = get_sdt_form_capture(op_form.op_n_pos);

      // параметры геометрии
      op_form.init_base_geometry(0);

      // дополнительно вытаскиваем поля ввода
      op_form.fill_extra_params_panel();

      // заполнение панели входных данных.
      // args: исходный параметр; номер параметра;  выделять ли новым цветом; установить только
      // для чтения; доступна ли кнопка для файлового контрола; список автозаполнения для
      // неконтактных параметров, список названий кнопок контролов.
      op_form.fill_input_agr_ctrl(input_params[0], 1, false, false, false, null, null);
      op_form.fill_input_agr_ctrl(input_params[1], 2, false, false, false, null, null);
      op_form.fill_input_agr_ctrl(input_params[2], 3, false, true, true, null, null);
      op_form.fill_input_agr_ctrl(input_params[3], 4, false, true, true, null, null);
      op_form.fill_input_agr_ctrl(input_params[4], 5, false, true, true, null, null);
      op_form.fill_input_agr_ctrl(input_params[5], 6, false, true, true, null, null);

      // The available algorithm names become the autocomplete list for parameter 7.
      List<string> s = RCCryptoContext.get_avail_crypto_algs();
      op_form.fill_input_agr_ctrl(input_params[6], 7, false, false, false, s, null);

      // заполнение панели результата
      op_form.fill_result_panel(result);

    }

    /// <summary>
    /// Returns true if any element named ИнфФайл carries a non-empty ИмяФайла attribute. The whole
    /// file is read without stopping at the first match. Any exception (missing file, malformed
    /// XML, non-XML content) is swallowed, and the method keeps whatever was found before the
    /// failure. A match followed by a parse error therefore still returns true.
    /// </summary>
    protected static bool check_is_oes_att(string f_path)
    {
      bool is_att = false;

      try
      {
        String f_dir = Path.GetDirectoryName(f_path);
        using (XmlReader reader = XmlReader.Create(f_path))
        {
          // Parse the file and read the content.
          while (reader.Read())
          {

            if (reader.NodeType == XmlNodeType.Element
              && String.Compare(reader.Name, "ИнфФайл", StringComparison.InvariantCulture) == 0
              && !String.IsNullOrEmpty(reader.GetAttribute("ИмяФайла")))
            {
              is_att = true;
            }

          }
        }
      }
      catch
      {
      };

      return is_att;
    }

    // безопасно выполняет правило
    public override bool try_run(RCWorkContext context, RCStrProcessor s_proc,
        RCFileRecoverer f_recvr, bool is_background_mode)
    {

      // Stays false unless at least one document is exported, or a bad document is skipped in
      // backup mode.
      bool rule_status = false;
      s_proc.reset_for_new_op();
      PsDb db = context.get_db_con();

      RCLocalDbConfig loc_conf = new RCLocalDbConfig(db);
      RCAuthConfig auth_conf = loc_conf.get_current_auth_config();

      // прочтём переменные времени выполнения
      s_proc.fill_input_runtime_values(input_params, get_op_name(), flag_in_files_removed,
        flag_may_block_process, f_recvr, null, null, null);

      // заполнение исходных данных

      string[] in_data_files, out_files;
      // Null or empty when the mask matched nothing; that case goes to the final else branch.
      input_params[0].get_rt_values(out in_data_files);
      int cur_res_number = 1; // для нумерации файлов.

      RCfData f_data = context.get_f_data();

      RCCryptoContact signer_1 = null;
      RCCryptoContact signer_2 = null;
      RCCryptoContact sender = null;
      RCCryptoContact recivier = null;

      // Each lookup returns null when no contact matches the filled text. Only signer_1 and
      // signer_2 are checked later; sender and recivier go to the export as they are.
      signer_1 = f_data.get_crypto_contact_by_strcode(input_params[2].get_filled_text());
      signer_2 = f_data.get_crypto_contact_by_strcode(input_params[3].get_filled_text());
      sender = f_data.get_crypto_contact_by_strcode(input_params[4].get_filled_text());
      recivier = f_data.get_crypto_contact_by_strcode(input_params[5].get_filled_text());
      String crypto_alg_name = input_params[6].get_filled_text();

      // Only the signers get their configuration cached from f_data before signing.
      if (signer_1 != null) signer_1.cache_s_conf(f_data);
      if (signer_2 != null) signer_2.cache_s_conf(f_data);

      string sender_tk = input_params[1].get_filled_text();

      if ((in_data_files != null) && (in_data_files.Length > 0))
      {
        int atts_count = 0;
        // Moves the .xml files, compared case-insensitively, to the front and keeps the rest after
        // them, both in their original order. Example: [a.txt, b.xml, c.XML] becomes [b.xml,
        // c.XML, a.txt] with atts_count = 2. Only the first atts_count entries are exported; the
        // rest are only marked and deleted.
        string[] t_in_data_files = new string[in_data_files.Length];
        int i = 0;
        for (int k = 0; k < in_data_files.Length; k++)
          if ((Path.GetExtension(in_data_files[k]).ToLower()) == ".xml")
          {
            t_in_data_files[i++] = in_data_files[k];
            in_data_files[k] = null;
          }

        atts_count = i;

        for (int k = 0; k < in_data_files.Length; k++)
          if (in_data_files[k] != null)
            t_in_data_files[i++] = in_data_files[k];

        in_data_files = t_in_data_files;

        try
        {

          // заполнение выходных данных
          out_files = new string[in_data_files.Length];
          // это успешное выполнение операции.
          context.inc_succ_op_count();
          context.flush_virtual_events();

          // проверки
          if (!RCP5UpdaterTr.is_rc_tran_module_exists(db, false))
            throw new SystemException("БД не обновлена для работы с транспортным модулем");

          if ((signer_1 == null) || (signer_2 == null))
            throw new SystemException("Не удаётся идентифицировать отправителя получателя в имеющихся СКЗИ.");


          // Marks every input, .xml or not, whose content has an ИнфФайл element with a file name:
          // out_files[i] gets the path, otherwise it stays null. For documents, that mark becomes
          // the last argument of add_source_doc.
          for (int i_file = 0; i_file < in_data_files.Length; i_file++)
          {

            if (check_is_oes_att(in_data_files[i_file]))

              out_files[i_file] = in_data_files[i_file];

          }

          for (int i_file = 0; i_file < atts_count; i_file++)
          {


            // A fresh context for each document. Its temporary directories are cleared at the end
            // of the iteration.
            CbMpsoDeltaOutContext cb_context =
              new CbMpsoDeltaOutContext(db, TrGlobal.ProgDataAppDir, context);
            RCFormTag form_tag = null;

            string err_txt;
            string doc_okud = "";
            // On success, doc_okud receives the form code read from the document, and it drives
            // the tag selection below.
            bool is_good_doc = cb_context.add_source_doc(in_data_files[i_file], out err_txt, out doc_okud, (out_files[i_file] != null));

            // доуточняем тег или теги, которые будут использованы относительно кода окуд,
            // полученного из документа
            int id_tag_for_use = -1;

            if (is_good_doc)
            {

              // Tag selection. If the rule has its own tags, one must match doc_okud, or the
              // document is rejected. If the rule has none, the system-wide tag with that code is
              // used. If no system-wide tag is found, only a warning is logged: the document stays
              // good, with id_tag_for_use = -1 and form_tag = null.
              RCTagCollection tags = context.get_f_data().get_form_tags(false);
              List<int> v_curr_tags_ids = null;
              context.get_curr_rule_tags_ids(out v_curr_tags_ids);
              // The list filled by get_curr_rule_tags_ids is used directly, so that call must
              // return a non-null list.
              if (v_curr_tags_ids.Count > 0)
              {
                for (int k_tag = 0; k_tag < v_curr_tags_ids.Count; k_tag++)
                {
                  RCFormTag t_tag = tags.get_tag_by_id(v_curr_tags_ids[k_tag]);
                  if (t_tag.get_okud() == doc_okud)
                  {
                    id_tag_for_use = v_curr_tags_ids[k_tag];
                    form_tag = t_tag;
                    break;
                  }
                }

                if (id_tag_for_use < 0)
                {
                  err_txt = "Среди тэгов-форм, заданных в процедуре нет кода=" + doc_okud +
                            " из файла-отчета\r\n";
                  err_txt += "Входной файл: " + in_data_files[i_file];
                  is_good_doc = false;
                }
              }
              else
              {
                RCFormTag t_tag = tags.get_tag_by_okud(doc_okud);
                form_tag = t_tag;
                if (t_tag != null)
                  id_tag_for_use = t_tag.get_id();
                else
                {
                  string s = "Среди тэгов-форм системы нет формы с кодом =" + doc_okud +
                             " из файла-отчета\r\n";
                  s += "Входной файл: " + in_data_files[i_file] + "\r\n";
                  s += "Следует добавить данную форму (окно \"настройки\")";

                  String short_s = "код формы из файла-отчета не найден в системе";

                  new REvent(ELogLevel.UA_LOG_WARN, ELogType.UA_LOGT_SYSTEM, short_s, s).log();
                }
              }
            }

            // A rejected document is logged as a file error. In backup mode it is skipped and the
            // loop moves on. Otherwise the loop stops with rule_status false, so the input
            // deletion after the loop does not run.
            if (!is_good_doc)
            {
              new REventRuleFileError(f_recvr, context, err_txt,
              in_data_files[i_file]).log();
              if (context.get_rule_use_file_backup())
              {
                rule_status = true;
                continue;
              }
              else
              {
                rule_status = false;
                context.set_last_rule_end_res(
                       RCWorkContext.ELastRuleEndRes.LAST_RULE_RES_WAS_ERROR, err_txt);
                break;
              }
            }

            // вычисляем выходные параметры
            string[] s_dv = null;

            // form_tag may be null here when no system-wide tag was found.
            RCRuntimeStore r_data = new RCRuntimeStore(form_tag);
            // вычислим тип выходного файла.

            s_proc.fill_res_value(result, RCStrProcessor.EnStrProcType.STR_PROC_TYPE_N_ON_X,
                                      cur_res_number, r_data, false);
            cur_res_number++;
            result.get_rt_values(out s_dv);
            // The mask must produce exactly one target path per document.
            if (s_dv.Length != 1)
              throw new SystemException("Внутрення ошибка выполнения правила");

            string out_file_path = s_dv[0];

            // передаём данные в контекст транспортного сообщения.
            RCXmlOutDbReq gen_out_doc =
              cb_context.export_tk_doc_sign(out_file_path, sender_tk, signer_1, signer_2, sender,
                   recivier, crypto_alg_name);

            rule_status = true;

            // регистрация файлов в БД
            List<int> out_id_tag = new List<int>();
            // Draws a new file_id and advances the sequence.
            int file_id = (int)db.get_seq_and_incr("s_files_file_id_seq", true);

            // A period string that cannot be mapped yields -1. The column is then written as SQL
            // NULL and a warning is logged.
            int doc_type_index = RCFormTagCalendarInfo.StrOfficialPeriodToEnFormCircleInt(gen_out_doc.st_period);
            String doc_type_out_value = "NULL";
            if (doc_type_index > -1)
            {
              doc_type_out_value = doc_type_index.ToString();
            }
            else
            {
              new REvent(ELogLevel.UA_LOG_WARN, ELogType.UA_LOGT_SYSTEM,
                "Тип периодичности '" + gen_out_doc.st_period + "' - не распознан системой. Обратитесь на support helpdesk.example с текстом данной ошибки!", "").log();
            }

            // Numbers and dates are written directly into the text. The strings go through
            // :param01 to :param05, which match the array order: short name, long name, rule name,
            // GUID, document request.
            String sql_cmd = "INSERT INTO s_files(file_id, dt_create, f_short_name, f_path, " +
                             "doc_date, str_doc_req,doc_internal_type, tag_id, str_proc_res, proc_status, " +
                             "s_rule_id,s_rule_str_name, io_type, file_guid,per_id) " +
                        " VALUES (" + file_id.ToString() + ","
                                    + sql_utils.DateTime_ToSqlDateTimeStr(gen_out_doc.dt_doc_date, true) + ","
                                    + ":param01" + ","
                                    + ":param02"+ "," +
                                    sql_utils.DateTime_ToSqlDateTimeStr(gen_out_doc.get_dt_key_date(),
                                       true) + "," + ":param05" + ",  " +
                                      ((int)gen_out_doc.doc_type).ToString()
                                       + "," + id_tag_for_use.ToString() + "," +
                                        "NULL" + "," +
                                      CEDocProcStatus.DOC_PROC_STATUS_NOT_SET.ToString()

                                       + "," + context.get_curr_rule_id().ToString() + "," +
                                       ":param03"
                                       + "," +
                                       ((int)EDocIOType.DOC_OUT).ToString()
                                       + "," + ":param04"
                                       +", " + 	doc_type_out_value +
                                       ")";

            db.do_command_query_par(sql_cmd, new String[] { gen_out_doc.short_f_name,
                                       gen_out_doc.long_f_name,
                                       context.get_curr_rule_name(),
                                       gen_out_doc.file_guid,
                                       gen_out_doc.get_doc_req() },
                                       true, true);
            // The s_files_ext row is written only when the body is non-empty.
            if (gen_out_doc.body_long.Length > 0)
            {
              db.do_command_query_par(
                     "INSERT INTO s_files_ext(file_id, body_long) " +
                     "VALUES (" + file_id.ToString() + ", :param01)",
                     new string[] { gen_out_doc.body_long }, true, true
                    );
            }

            // кладём прикреплённые файлы в БД
            List<String> file_list = new List<string>();
            // Each existing attachment is loaded as a large object and stored with ord_num equal
            // to its list index. Missing files are logged and skipped, which leaves gaps in
            // ord_num.
            cb_context.get_atts_files(file_list, true);
            for (int i_list = 0; i_list < file_list.Count; i_list++)
            {
              if (File.Exists(file_list[i_list]))
              {
                uint oid = db.load_file_to_oid(file_list[i_list]);
                sql_cmd = "INSERT INTO s_files_atts(ord_num, file_id, full_path,file_data) " +
                            " VALUES (" + i_list.ToString() + "," +
                                    file_id.ToString() + "," +
                                    ":param01" + ", " + oid.ToString() +
                                    " )";

                db.do_command_query_par(sql_cmd, new String[] { file_list[i_list] },
                                                    true, true);
              }
              else
              {
                new REvent(ELogLevel.UA_LOG_WARN, ELogType.UA_LOGT_SYSTEM,
                    "Не найден файл '" + file_list[i_list] + "' вложения. Невозможно запись информацию в БД.", "").log();
              }

            }

            // The transport row takes its id from the same sequence as file_id.
            int tr_file_id = (int)db.get_seq_and_incr("s_files_file_id_seq", true);

            sql_cmd = "INSERT INTO s_tr_files(tr_file_id, crea_time, crea_time_rex, evt_time, " +
                       "deliv_status, rex_addr, f_path, f_short_name, rex_message_id, io_type, " +
                       "s_rule_id, s_rule_str_name)" +
                       " VALUES (" + tr_file_id.ToString() + "," +
                       sql_utils.DateTime_ToSqlDateTimeStr(cb_context.get_result_file_time(), true) + "," +
                       "NULL,NULL," +
                       ((int)ERexDelivStatus.DOC_REX_DLV_NOT_SET).ToString() + "," +
                       "NULL," +
                       ":param01" + "," +
                       ":param02" + "," +
                       "NULL," +
                       ((int)EDocIOType.DOC_OUT).ToString() + "," +
                       context.get_curr_rule_id().ToString() + "," +
                       ":param03" +
                       ")";
            db.do_command_query_par(sql_cmd,
              new string[] { cb_context.get_result_tk_full_file_name(),
                             Path.GetFileName( cb_context.get_result_tk_full_file_name()),
                             context.get_curr_rule_name()},
                             true, true);

            // Links the document row to its transport row.
            db.do_command_query("INSERT INTO s_files2tr(file_id, tr_file_id) " +
                       "VALUES (" + file_id.ToString() + "," + tr_file_id.ToString() + ")", true, true);

            // The id returned by register_p5_msg_out is written into both the s_files row and the
            // s_tr_files row.
            long tr_p5_msg_id = cb_context.register_p5_msg_out();

            db.do_command_query("UPDATE s_files SET p5_tr_file_id=" + tr_p5_msg_id.ToString() +
                       " WHERE file_id=" + file_id.ToString(), true, true);
            db.do_command_query("UPDATE s_tr_files SET p5_tr_file_id=" + tr_p5_msg_id.ToString() +
                       " WHERE tr_file_id=" + tr_file_id.ToString(), true, true);

            db.get_seq_and_incr("files_state_seq", true);

            // послать оповещение об отправке транспортного контейнера.
            List<string> l_atts_list = new List<string>();
            // Gathers the data for the outgoing-container event: the source document, the
            // container path and the attachment list from get_atts_files with false.
            cb_context.get_atts_files(l_atts_list, false);

            List<string> l_doc_path_list =
              new List<string>();
              l_doc_path_list.Add(in_data_files[i_file]);

            List<string> l_tk_path_list =
              new List<string>();
            l_tk_path_list.Add(cb_context.get_result_tk_full_file_name());
            (new REventMpsoTkOut(context, this, l_doc_path_list, l_tk_path_list, l_atts_list)).log();

            // The container path is added to the operation results, and the per-document temporary
            // directories are removed.
            s_proc.add_result_stat(cb_context.get_result_tk_full_file_name());
            cb_context.clear_tmp_dirs();
          }

          // Deletes all inputs, .xml or not, only when rule_status is true. In backup mode a file
          // goes through f_recvr.make_safe_delete; otherwise it is deleted directly. A single
          // event then covers the whole array.
          if (rule_status)
          {
            // удалим файлы
            for (int i_file = 0; i_file < in_data_files.Length; i_file++)
            {
              if (flag_in_files_removed)
                if (File.Exists(in_data_files[i_file]))
                {
                  if (context.get_rule_use_file_backup())
                    f_recvr.make_safe_delete(in_data_files[i_file]);
                  else
                    File.Delete(in_data_files[i_file]);
                }
            }
            if (flag_in_files_removed) // генерация события удаления всех файлов
              REventFileDel.REventFileDel_generate(in_data_files, context, "");

          }
          rule_status = true;
        }
        catch (SystemException e)
        {
          RexBaseException base_e = new RexBaseException(e);
          // обработаем ошибку длля записи в события-файлы.
          rule_status = false;
          f_recvr.set_input_rule_files_reason_text(e.Message);
          context.set_last_rule_end_res(RCWorkContext.ELastRuleEndRes.LAST_RULE_RES_WAS_ERROR, e.Message);
        }

      }
      else // найдено-то файлов 0
      {
        // нам надо ставить статутс завершения - NoNewOp
        if (flag_may_block_process)
        {
          rule_status = false;
          context.set_last_rule_end_res(RCWorkContext.ELastRuleEndRes.LAST_RULE_RES_NO_NEW_OP, "");
        }
        else
          rule_status = true;
      }

      // Reached on every path that does not throw past the catch block.
      s_proc.end_op();
      return rule_status;
    }

    public static DateTime dt_warn_auth = DateTime.MinValue;

  }
}
