/*
 * Receives SMEV responses to СФР-2207 requests. An InSmevFileEnumerator, given to
 * fill_input_runtime_values, decides whether a scan happens at all. Sfr2207InContext then
 * processes the envelopes found under the input path, and the rule takes the processed results one
 * by one. Each result is copied from its cache to the result mask, and optionally to a backup
 * mask, then written to the database or removed from the scan cache, then logged. extract_emul_req
 * is stored as an XML child element and edited through a checkbox; it controls whether emulation
 * test files reach the result path. Notifications gathered by the context are sent once processing
 * has started, even after an error.
 */
using lkcb_workflow;
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;

namespace ixvobex {
  class RCRuleOperationSfr2207In : RCRuleOperationBase {

    public const int OP_NAME_INDEX = 53;

    /// <summary>
    /// Default true. A saved element with empty text keeps the default, and any text Boolean.Parse
    /// rejects throws during loading.
    /// </summary>
    public bool extract_emul_req = true;

    public RCRuleOperationSfr2207In()
    {

      op_name_idx = OP_NAME_INDEX;

      op_info = "SFR_2207_IN" + "\r\n" +
                                " -  прием ответов по СМЭВ на запросы СФР.2207-П в адаптере Минкомсвязи";

      // входные параметры
      input_params = new RCOpArgDescriptor[2];
      input_params[0] = new RCOpArgDescriptor();
      input_params[0].arg_info = "путь к папке транспорта, входящих xml конвертов. (маска)";
      input_params[0].arg_name = "Входной список файлов";
      input_params[0].arg_type = RCOpArgType.OP_ARG_TYPE_FILE;
      input_params[0].is_file_type = true;
      input_params[0].is_list = true;

      input_params[1] = new RCOpArgDescriptor();
      input_params[1].arg_info = "Мнемоника инф. системы";
      input_params[1].arg_name = "Мнемоника инф. системы";
      input_params[1].arg_type = RCOpArgType.OP_ARG_TYPE_STRING;
      input_params[1].is_file_type = false;
      input_params[1].is_list = false;


      // выходной параметр
      result = new RCOpArgDescriptor();
      result.arg_info = "маска пути файлов назначения";
      result.arg_name = "маска пути файлов назначения - задайте маску пути для АБС";
      result.arg_type = RCOpArgType.OP_ARG_TYPE_FILE;
      result.is_list = true;

      // выходной вторичный параметр
      result_secondary = new RCOpArgDescriptor();
      result_secondary.arg_info = "бэкап полученных файлов-ответов, маска пути файлов";
      result_secondary.arg_name = "бэкап полученных файлов-ответов, маска пути файлов";
      result_secondary.arg_type = RCOpArgType.OP_ARG_TYPE_FILE;
      result_secondary.is_list = true;

      flag_in_files_removed = true;
      flag_may_block_process = true;
    }

    /// <summary>
    /// Only a configuration saved with exactly one parameter is upgraded: the mnemonic descriptor
    /// is appended with an empty value. Other lengths are left as loaded.
    /// </summary>
    public override void post_load_xml()
    {
      if (input_params.Length == 1) {
        RCOpArgDescriptor[] new_desc = new RCOpArgDescriptor[2];
        new_desc[0] = input_params[0];
        new_desc[1] = new RCOpArgDescriptor();
        new_desc[1].arg_info = "Мнемоника инф. системы";
        new_desc[1].arg_name = "Мнемоника инф. системы";
        new_desc[1].arg_type = RCOpArgType.OP_ARG_TYPE_STRING;
        new_desc[1].is_file_type = false;
        new_desc[1].is_list = false;
        input_params = new_desc;
      }
    }

    /// <summary>
    /// Fixed answer for this operation, independent of the flag fields set in the constructor.
    /// </summary>
    public override bool is_RO_flag_may_block_process()
    {
      return true;
    }

    public override bool is_RO_flag_in_files_removed()
    {
      return false;
    }

    /// <summary>
    /// extract_emul_req is not a base parameter, so it has to be copied by hand.
    /// </summary>
    public override RCRuleOperationBase create_copy()
    {
      RCRuleOperationSfr2207In op_new = new RCRuleOperationSfr2207In();
      op_new.copy_base_class_params_from(this);
      op_new.extract_emul_req = this.extract_emul_req;
      return op_new;
    }

    public override void load_xml_process_child_elem(string elem_name, string elem_val)
    {
      if (elem_name == "extract_emul_req")
      {
        if (elem_val.Trim() != "") 
          extract_emul_req = Boolean.Parse(elem_val.Trim());
      }
    }

    /// <summary>
    /// Output must match the name checked in load_xml_process_child_elem for the setting to
    /// round-trip.
    /// </summary>
    public override string get_xml_child_elems()
    {
      string s = "";
      s += "<extract_emul_req>" + extract_emul_req.ToString() + "</extract_emul_req>\r\n";
      return s;
    }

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
      op_form.fill_input_agr_ctrl(input_params[0], 1,
                  false, false, false, null, null);
      op_form.fill_input_agr_ctrl(input_params[1], 2,
                  false, false, false, null, null);

      // Checkbox index 3 is the same index read back in save_from_controls_childs.
      op_form.fill_input_cb(3,
          "Выгружать в результирующую папку эмуляционные запросы", extract_emul_req,
          true);
      // заполнение панели результата
      op_form.fill_result_panel(result);
      op_form.fill_result_secondary_panel(result_secondary);
    }

    /// <summary>
    /// The checkbox value is stored before the validation. An empty mnemonic shows an error and
    /// returns false, but extract_emul_req is already updated by then.
    /// </summary>
    public override bool save_from_controls_childs(CFormRuleOpEdit op_form,
        byte func1, byte func2, byte func3, PsDb db_conn, RCRule p_rule)
    {
      op_form.get_input_cb(3,
          ref extract_emul_req);

      if (input_params[1].get_filled_text() == "")
      {
        base_utils.ShowErrorMessage("Введите значение параметра \"Мнемоника инф. системы\"!", "");
        return false;
      }
      return true;
    }

    // безопасно выполняет правило
    public override bool try_run(RCWorkContext context, RCStrProcessor s_proc, RCFileRecoverer f_recvr,
        bool is_background_mode) {

      bool rule_status = false;
      s_proc.reset_for_new_op();
      PsDb db = context.get_db_con();
      bool is_evt_monitoring_allowed = RCLocalDbConfig.get_smev_req_disp_evt_monitoring_on(db);
      // The scan period comes from the current fns311440 configuration and is given to the
      // enumerator.
      int period_sec = (new RCLocalDbConfig(db)).get_current_fns311440_config()
        .ex_sett_smev_in_scan_period_sec;
      InSmevFileEnumerator ifen = new InSmevFileEnumerator(is_evt_monitoring_allowed,
          context.get_curr_rule_id(), "СФР-2207",
              period_sec);
      // прочтём переменные времени выполнения
      s_proc.fill_input_runtime_values(input_params, get_op_name(), flag_in_files_removed,
        flag_may_block_process, f_recvr, null, ifen, null);

      // заполнение исходных данных
            RCfData f_data = context.get_f_data();

      string[] out_files = new string[0];


      Sfr2207InContext in_context = null;
      // The enumerator reports whether it was called after the input folder passed validation. If
      // not, the rule takes the no-new-operation branch.
      if (ifen.get_was_called_status()) // всё ок, название папки и каталога прошли
        // первичную валидации и необходимо приступить к работе
      {
        try {
          // root_in_path - входной каталог СМЭВ,
          // mnemonic - мнемоника инф. системы
          string root_in_path = input_params[0].get_filled_text().Trim();
          string mnemonic = input_params[1].get_filled_text();

          // составляем список активных оповещений по ответам СФР-2207
          List<RCNotify> l_notificators = null;
          f_data.get_active_notificators(out l_notificators, RCNotifyType.NOTIFY_TYPE_SFR_2207);

          in_context = new Sfr2207InContext(db, TrGlobal.ProgDataAppDir, context, l_notificators, mnemonic);

          bool was_files = false;
          // was_files reports whether anything was found; the success counter is bumped only then.
          in_context.process_es_in_dir(root_in_path, out was_files);
          
          // вводим счётчик правильных операций. (для пустых директорий сюда не попадаем)
          if (was_files)
          {
            context.inc_succ_op_count();
            context.flush_virtual_events();
          }

          bool was_processed_res_unpacks = false;
          Es2207pSmevData es;
          while (in_context.get_next_processed_es(out es))
          {

            bool tmp_should_extract = true;
            // Emulation test files skip the result copy when extract_emul_req is false. They can
            // still be backed up and are always recorded and logged.
            if (es.is_emulation_test_file() && !extract_emul_req)
            {
              tmp_should_extract = false;
            }
            if (tmp_should_extract)
            {
              RCRuntimeStore rt = new RCRuntimeStore(Path.GetFileName(es.get_cache_es_f_path()),
                "", "", DateTime.Now, "");

              // Every result uses number 0. Distinct names come from the cached file name placed
              // in the runtime store.
              s_proc.fill_res_value(result, RCStrProcessor.EnStrProcType.STR_PROC_TYPE_N_ON_X,
                0, rt, false);
              result.get_rt_values(out out_files);
              if (out_files.Length != 1)
                throw new SystemException("Внутрення ошибка выполнения правила");

              //скопируем из кэша в выходной файл
              if (file_utils.safe_copy_file(es.get_cache_es_f_path(), out_files[0], 5))
              {
                rule_status = true;
                es.set_extract_abs_path(out_files[0], true);
                s_proc.add_result_stat(out_files[0]);
                was_processed_res_unpacks = true;
              }
              else
              {

                es.set_extract_abs_path(out_files[0], false);
              }
            }


            // A backup copy is made only when a secondary mask is filled and
            // es.abs_req_copy_status is true.
            if (result_secondary.get_filled_text() != "" && es.abs_req_copy_status)
            {
              RCRuntimeStore rt = new RCRuntimeStore(Path.GetFileName(es.get_cache_es_f_path()),
                "", "", DateTime.MinValue, "");
              //выходной вторичный параметр - бэкапный папка ответов и ошибок
              s_proc.fill_res_value(result_secondary, RCStrProcessor.EnStrProcType.STR_PROC_TYPE_N_ON_X,
                0, rt, false);
              result_secondary.get_rt_values(out out_files);

              if (out_files.Length != 1)
                throw new SystemException("Внутренняя ошибка выполнения правила");

              //скопируем из кэша в файл бэкапа
              if (file_utils.safe_copy_file(es.get_cache_es_f_path(), out_files[0], 5))
              {
                es.set_extract_backup_es_path(out_files[0]);
                
                // If the result copy already added a statistic for this envelope, the backup path
                // is not added again.
                if (!was_processed_res_unpacks) //результат уже занесен выше
                  s_proc.add_result_stat(out_files[0]);
              }
              else
              {
                new REventContext(context, ELogLevel.UA_LOG_WARN,
                  "Ошибка копирования файла запроса в папку бэкапа - " + out_files[0]).log();
              }
            }

            //запишем в БД или уберём из кэша сканирования, затем событие
            if (es.abs_req_copy_status) es.write_to_db(db);
            else es.remove_in_cba_from_scan_db_cache();

            es.generate_log_event(context, EDocIOType.DOC_IN);
          }
        }
        catch (SystemException e)
        {
          // The context is told about the exception before the rule is marked as failed with its
          // message.
          if (in_context != null) in_context.advise_exception(e);
          RexBaseException base_e = new RexBaseException(e);
          // обработаем ошибку длля записи в события-файлы.
          rule_status = false;
          f_recvr.set_input_rule_files_reason_text(e.Message);
          context.set_last_rule_end_res(RCWorkContext.ELastRuleEndRes.LAST_RULE_RES_WAS_ERROR, e.Message);
        }
        finally
        {
          // Runs on success and on a handled error whenever the context was created.
          if (in_context != null) in_context.send_notifyes();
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

      s_proc.end_op();
      return rule_status;
    }

  }
}
