using System;
using System.Collections.Generic;

using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
using System.ServiceProcess;


using Npgsql;


namespace ixvobex
{
	//--------------------------------------------------------------------------------------------
	internal class TrGlobal
	{
    public const bool fix_refexp_bug = true;

    public const bool IS_DEBUG = false;
    public const bool IS_SQL_DEBUG = false;

    public const bool IS_CLIENT = false;



    public const bool USE_FILE_BLOCKING = true;
                                                 // разрешение/запрет использовать FileStream.Lock/Unlock

    public const bool SUPER_DEBUG = false;



    // флаг 32 битной версии
    public const bool is_x86 = false;
		private const String MainAppName = "RCollector";
		private const String ShortAppName = "RCollector";

    // номер версии
    public const int VersionMajorNumber = 1;
		public const int VersionMinorNumber = 18;
		public const int VersionReleaseNumber = 10;

    public const string VersionPostfix = "S";

    // номер версии БД

    public const int VersionSvkDbNumber = 47;


    public const int VersionRcTranDbNumber = 2;

 	
 	
    public const int DbVersionSingleEnd = 13;

		public const int DbVersionServInitial = 14;


    public const int VersionRexFlyDbNumber = 62;


    public const int X_CHECK_MARGIN = 20;

  // отчетность
  public const int seq_id_section = 999999;

    public const int seq_id440p_out = 1000;


 	public const int seq_id311p_out = 1001;

    public const int seq_id311p_smev_fns_out = 1011;

    public const int seq_id311p_smev_sfr_out = 1012;


    public const int seq_id440p_smev_ubs_out = 1021;

    public const int seq_id440p_smev_bnk_out = 1022;

    public const int seq_id4512psei_out = 1051;

    public const int seq_id4512pskr_out = 1052;

    public const int seq_id4512dcei_out = 1053;

    public const int seq_id4512dckr_out = 1054;

    public const int seq_idAZV_out = 1060;

    public const int seq_idAZV_out_test = 1061;

    public const int seq_407p_out = 1070;

    public const int seq_407p_out_101 = 1071;   // обработан, запись в локальный журнал
    public const int seq_407p_out_201 = 1072;   // отправлен, запись в локальный журнал

    public const int seq_4498p_out_os = 1080;

    public const int seq_4498p_out_vbk = 1081;

    public const int seq_4498p_out_spd = 1082;

    public const int seq_ukVBK_out = 1090;

    // имя файла лога, полное имя лога для 2-х разных модулей
    public const string MainLoggerName = "rsvk_main.log";

    public const string MainLoggerCfg = "rsvk_conf.xml";

    // настроечный файл
    public const String LocalCfgName = "rsvk_conf.xml";

    // путь к ARJ, если не задано в конфиге
    public const String DefaultArjPath = "\\ARJ\\arj.exe";

    // текущая папка
    public static String StrExeDir;

    // главная системная папка для данных
    public static String ProgDataAppDir;

    // получить полнле название приложения
    public static String GetMainAppNameFull()
		{
			return GetMainAppName() + " x64";
		}
		// получить короткое название приложения
		public static String GetMainAppName()
		{
      String ret = MainAppName;

      if (TrGlobal.app_type == RCollProgType.RC_TYPE_SC_SERVICE)
      {
        ret += " Service";
      }

			return ret;
		}

    public static String GetShortAppName()
    {
      return ShortAppName;
    }

		public static String get_7z_lib_path()
		{
			return StrExeDir + "\\7z-x64.dll";
		}

		// Календарь рабочих дней
		public static RCWorkCalendar get_work_calendar()
		{
			RCWorkCalendar ret = null;

			lock (work_cal_lock)
			{
				if (work_cal != null)
				{
					// A copy is made under the lock, so the caller can use it without holding
					// work_cal_lock.
					ret = new RCWorkCalendar(work_cal);
				}
			}
			
			if (ret != null)
			  return ret;

      // With no calendar loaded, a default-constructed calendar is returned rather than null.
      return new RCWorkCalendar();
		}

		// вызывается из Invoke основного потока - если критично (устарели данные производственного крендаря) - прекратить обработку
		public static void work_cal_check_data(out Boolean _critical)
		{
      // With no calendar loaded the result stays critical, so processing is stopped.
      _critical = true;

			lock (work_cal_lock)
			{
				if (work_cal != null)
				{
					work_cal.check_data(out _critical);
				}
			} // lock (TrGlobal.work_cal_lock)
		}

    // загрузка конфигурации для модуля, запускаемого как СЛУЖБА
    // загружаем только небольшую часть, достаточную для работы самой службы
    public static Boolean load_local_config_srv(out string err_msg)
    {
      // The event buffer is created first, before any REvent is logged below.
      ebuffer = new RCEventBuffer();

      err_msg = "";

      // Current work directory path - matches to .exe dir path
      Directory.SetCurrentDirectory(AppDomain.CurrentDomain.BaseDirectory);
     
      TrGlobal.StrExeDir = Directory.GetCurrentDirectory();


      TrGlobal.ProgDataAppDir = System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData);
      TrGlobal.ProgDataAppDir += "\\RCollector";

      string rserv_con_path;
      try
      {
        if (!System.IO.Directory.Exists(TrGlobal.ProgDataAppDir))
          System.IO.Directory.CreateDirectory(TrGlobal.ProgDataAppDir);
      }
      catch (Exception ex)
      {
        err_msg = "Ошибка создания папки RCollector в ProgramData: " + ex.Message;
        // The logger is not created yet at this point. Where this event goes depends on REvent.
        new REvent(ELogLevel.UA_LOG_ERROR, ELogType.UA_LOGT_SYSTEM, err_msg, "").log();
        return false;
      }

      rserv_con_path = ProgDataAppDir + "\\rcoll_serv_conf.xml";


      // логгер
      logger = new RLogger(new RLoggerConfig("rcoll_logger_conf.xml", TrGlobal.ProgDataAppDir, false));

      new REventTraceDisk(""); // кусок для пропуска строк
      new REventTraceDisk(REventTraceDisk.blanc_str);
      new REventTraceDisk("CurentDirectory=" + TrGlobal.StrExeDir);

      new REvent(ELogLevel.UA_LOG_INFO, ELogType.UA_LOGT_SYSTEM, "Модуль " + TrGlobal.GetMainAppName() + " запущен, версия " + get_version_str(),
        "Запуск модуля " + TrGlobal.get_full_startup_info()
      ).log();

      if (!System.IO.File.Exists(rserv_con_path))
      {
        // файл не нашли - завершение
        err_msg = "Не могу найти файл: " + rserv_con_path;

        new REvent(ELogLevel.UA_LOG_ERROR, ELogType.UA_LOGT_SYSTEM, err_msg, "").log();

        return false;
      }


      // минимальная загрузка
      RCLocalServConfig ser_config = new RCLocalServConfig(rserv_con_path, out err_msg);

      // An empty string means success. The constructor reports errors through err_msg instead of
      // throwing.
      if (err_msg != "")
      {
        new REvent(ELogLevel.UA_LOG_ERROR, ELogType.UA_LOGT_SYSTEM, err_msg, "").log();
        return false;
      }
      // Загружены минимальные опции службы
      TrGlobal.global_options = new CRIntOptions(ser_config);

      return true;
    }

    // загружаем только основные объекты
    public static void load_local_config()
    {
      TrGlobal.ebuffer = new RCEventBuffer();

      // определим рабочую папку
      TrGlobal.StrExeDir = Directory.GetCurrentDirectory();

      TrGlobal.ProgDataAppDir = System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData);
      TrGlobal.ProgDataAppDir += "\\RCollector";

      string app_data_path = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
      app_data_path += "\\RCollector";

      try
      {
        if (!Directory.Exists(app_data_path))
          Directory.CreateDirectory(app_data_path);
      }
      catch (Exception e)
      {
        // A failure to create the folder is only shown to the user, and startup continues; the
        // logger below still uses that folder.
        base_utils.ShowErrorMessage("Ошибка создания папки RCollector: " + e.Message, "");
      }

      // запуск логгера
      RLoggerConfig log_config = new RLoggerConfig(LocalCfgName, TrGlobal.StrExeDir, true);
      log_config.set_base_logs_dir(app_data_path + "\\");
      

      TrGlobal.logger = new RLogger(log_config);

      // Проверяем мпсо.txt
      if (System.IO.File.Exists(TrGlobal.StrExeDir + "\\mpso.txt"))
        TrGlobal.MpsoAlternative = true;

      // инициализация простейших значений
      RCXmlOutDocument.init_dirs_lite(StrExeDir);

      
      new REvent(ELogLevel.UA_LOG_INFO, ELogType.UA_LOGT_SYSTEM, "Модуль " + TrGlobal.GetMainAppName() + " запущен, версия " + get_version_str(),
        "Запуск модуля " + TrGlobal.get_full_startup_info()
      ).log();


      // инит объектв конфига
      TrGlobal.global_options = new CRIntOptions(new RCLocalConfig(LocalCfgName, TrGlobal.StrExeDir));

      // ---- задаем фильтры через опции ------
      TrGlobal.global_options.set_new_rule_filter(RCRFilter.get_default_rule_filter());
      TrGlobal.global_options.set_new_rule_s_filter(RCRFilter.get_default_rule_s_filter());

      // основной конфиг загружен успешно
      new REventTraceDisk("Конфиг загружен успешно (rsvk_conf.xml)");
    }

    // основное сераверная инициализация - вместо загрузки основных локальных объектов
    // вызывается после инита службы - грузит объекты для модуля, запущенного в качесве СЛУЖБЫ
    public static void init_main_objects_srv()
    {
      // Flag to ignore the problem that only UTC timestamps are supported in 6.0 and above. 
      // Setting this flag to true will revert back to the legacy timestamp behavior 
      // where timestamps in Local are considered retaining the kind, and timestamps in other 
      // (i.e. Unspecified and Utc) are handled as UTC,  without the restriction that timestamps 
      // and date ranges must be in UTC.
      AppContext.SetSwitch("Npgsql.EnableLegacyTimestampBehavior", true);

      TrGlobal.is_worker_ended = false;

      // объекты без базы - global_options.init_local_config должен быть выполнен
      TrGlobal.app_stater = new RCAppStater();
      TrGlobal.dir_check_stat_data = new RCDirCheckStatData();


      // глобальная очередь почтовых отправок
      TrGlobal.send_mail_queue = new RCSendMailQueue();


      RCSignaContext.init_warn_buffer();

      TrGlobal.worker_tr = new RCWorkerTr();
      TrGlobal.timer_tr = new RCTimerTr();
      TrGlobal.db_eventer_tr = new RCDbEventerTr();
      TrGlobal.not_tr = new RCNotifierTr();

      // The permission check must give the same answer here and at the start call below, since
      // pifs_tr is created only in this branch.
      if (TrGlobal.user_data.is_pif_avail())
        TrGlobal.pifs_tr = new RCPifSenderTr();

      if (TrGlobal.user_data.is_p5_features_enables())
        TrGlobal.p5updater_tr = new RCP5UpdaterTr();


      TrGlobal.Fns311440StatNotesAgregator = new Fns311440NoteAgregator();

      // All thread objects are constructed before any is started, so a running thread can reach
      // the others through TrGlobal.
      TrGlobal.worker_tr.start();
      TrGlobal.timer_tr.start_in_srv();
      TrGlobal.db_eventer_tr.start();
      TrGlobal.not_tr.start();

      if (TrGlobal.user_data.is_pif_avail())
        TrGlobal.pifs_tr.start();

      // The null check matches the creation condition above, so p5updater_tr is never started when
      // it was not built.
      if (p5updater_tr != null)
        p5updater_tr.start();
    }

    // ----------------------------- load_work_calendar ------------
    // Добавление календаря рабочих дней в глобальные объекты
    public static void load_work_calendar()
    {
      try
      {
        lock (work_cal_lock)
        {
          // календарь загружем в папку , откуда грузим настройки
          TrGlobal.work_cal = new RCWorkCalendar(TrGlobal.StrExeDir + "\\");
        }
      }
      catch {}
    }

    // get_version_str  --------------------
    // Вывести текущую версию info - полная строка вида 1.2.xS
    public static string get_version_str()
    {
      // For example, 1.18.10 gives "\"1.18.10x64\"(S)", with the quotes included.
      string ret_str =
        "\"" + TrGlobal.VersionMajorNumber.ToString() + 
        "." + TrGlobal.VersionMinorNumber.ToString() + 
        "." + TrGlobal.VersionReleaseNumber.ToString() +
        "x64" +
        "\"" +
        "(" +
        TrGlobal.VersionPostfix +
        ")"; 

      return ret_str;
    }

    // get_full_startup_info  --------------------
    // Вывести полную подстрочную информацию о локальной машине
    public static string get_full_startup_info()
    {
      return TrGlobal.GetMainAppName() + ", версия " + TrGlobal.get_version_str() +
        ", " + base_utils.get_platform_ver() +
        "\r\n" + "Рабочая папка: " + TrGlobal.StrExeDir;
    }



		// Основная инициализация
		public static void init_main_objects()
		{
      // объекты без базы - config_init должен быть выполнен
      TrGlobal.dir_check_stat_data = new RCDirCheckStatData();

      // Flag to ignore the problem that only UTC timestamps are supported in 6.0 and above. 
      // Setting this flag to true will revert back to the legacy timestamp behavior 
      // where timestamps in Local are considered retaining the kind, and timestamps in other 
      // (i.e. Unspecified and Utc) are handled as UTC,  without the restriction that timestamps 
      // and date ranges must be in UTC.
      AppContext.SetSwitch("Npgsql.EnableLegacyTimestampBehavior", true);

      new REventTraceDisk("init_main_objects - start..");

      TrGlobal.app_stater = new RCAppStater();
      TrGlobal.f_data_global = new RCfData();
      TrGlobal.worker_tr = new RCWorkerTr();
      TrGlobal.timer_tr = new RCTimerTr();
      TrGlobal.mtimer_tr = new RCMTimerTr();
      TrGlobal.db_eventer_tr = new RCDbEventerTr();
      TrGlobal.int_tr = new RCIntTr();

      // нотификации - только для службы!
      if (TrGlobal.app_type == RCollProgType.RC_TYPE_SC_SERVICE)
        TrGlobal.not_tr = new RCNotifierTr();

      TrGlobal.worker_tr.start();
      TrGlobal.timer_tr.start();
      TrGlobal.db_eventer_tr.start();
      TrGlobal.mtimer_tr.start();
      TrGlobal.int_tr.start();

      // нотификации - только для службы!
      if (TrGlobal.app_type == RCollProgType.RC_TYPE_SC_SERVICE)
        TrGlobal.not_tr.start();

      {
      // --------- грузим справочник задач
        string err_st = "";
        // A failure to load the task table is logged as a warning only, and p5_task_table still
        // holds the object built with the error.
        TrGlobal.p5_task_table = new lkcb_workflow.RCP5TaskTable(TrGlobal.StrExeDir, out err_st);
        if (err_st != "")
        {
          new REvent(ELogLevel.UA_LOG_WARN, ELogType.UA_LOGT_USER,
            "Ошибка загрузки справочника задач ЕПВВ!", 
            err_st).log();
        }

        new REventTraceDisk("init_main_objects - end..");
  }
}

    // останов службы по системной команде
    public static void prepare_shutdown()
    {
      new REvent(ELogLevel.UA_LOG_INFO, ELogType.UA_LOGT_USER, "Останов службы по системной команде SHUT_DOWN..",
        "Системная Команда SHUT_DOWN - Останов службы будет произведено по окончанию обработки всех отрабатываемых в данный момент правил!").log();

      if (TrGlobal.app_stater != null)
        TrGlobal.app_stater.set_stop_working();
    }

    // закрытие модуля по удаленной команде
    public static void prepare_closing_by_remote()
    {
      new REventSess(ELogLevel.UA_LOG_INFO, ELogType.UA_LOGT_USER,
        TrGlobal.user_sess_name + " Закрытие модуля по удаленной команде...",
        TrGlobal.user_sess_name + " Закрытие модуля по удаленной команде...").log();

      if (TrGlobal.app_stater != null)
        TrGlobal.app_stater.set_stop_working();
    }

    // закрытие модуля / останов службы
    public static void prepare_closing(Boolean system_close = false)
    {
      if (TrGlobal.app_type == RCollProgType.RC_TYPE_SC_SERVICE)
      {
        if (!system_close)
          new REventServMain(ELogLevel.UA_LOG_INFO, ELogType.UA_LOGT_USER, "Останов службы по команде пользователя..",
            "Останов  службы будет произведено автоматически по окончанию обработки всех отрабатываемых в данный момент правил!").log();
        else
          new REventServMain(ELogLevel.UA_LOG_INFO, ELogType.UA_LOGT_USER, "Останов службы...", "").log();
      }
      else if (!system_close)
      {
        new REvent(ELogLevel.UA_LOG_INFO, ELogType.UA_LOGT_USER, "Закрытие модуля по команде пользователя..",
          "Закрытие программы будет произведено автоматически по окончанию обработки всех отрабатываемых в данный момент правил!").log();
      }
      else
      {
        new REvent(ELogLevel.UA_LOG_INFO, ELogType.UA_LOGT_USER, "Закрытие модуля...", "").log();
      }

      // All closing paths end in the same stop request. The null check allows closing before
      // init_main_objects has run.
      if (TrGlobal.app_stater != null)
        TrGlobal.app_stater.set_stop_working();
    }


		public static volatile Boolean is_worker_ended = true;

		// состояние запускаемой программы
		public static RCollProgType app_type = RCollProgType.RC_TYPE_SC_CLIENT;

    // сквозная переменная ссылка - что бы достать из OnStart - не изменять!
    public static ServiceBase p_serv_base = null;

		// Глобальный объект-агрегатор для статистики
		public static Fns311440NoteAgregator Fns311440StatNotesAgregator = null;

		public static Boolean MpsoAlternative = true;


		// Глобальный словарь задач и справочников спецификации "Решения по файлу"
		public static lkcb_workflow.RCP5TaskTable p5_task_table = null;
    
 		public static RCDirCheckStatData dir_check_stat_data = null;

		// Глобальные параметры
		public static RLogger logger = null;

		// словарь открытых конвертов из базы
		public static cb_workflow.CbSmevCbaDictionary cba_envelope_dictionary = new cb_workflow.CbSmevCbaDictionary();

    // защита для f_data_global
    public static RCfData f_data_global = null;
    public static RLocker f_data_global_locker = new RLocker("f_data_global");

    // список временных правил - основной список правил используем совершенно другой!!
    // для модификации - только через lock на temp_rules_locker
    public static List<RCRule> temporary_rules = new List<RCRule>();
		public static RLocker temp_rules_locker = new RLocker("temporary_rules");


		public static RCEventBuffer ebuffer = null;


		// конфигурация
		public static CRIntOptions global_options = null;



    // права пользователя
    protected static RCUserPermissions user_data = new RCUserPermissions();

    // все объекты, ядро и подконтрольные
		public static RCAppStater app_stater = null;

		// таймер
		public static RCTimerTr timer_tr = null;

    // микротаймер
    public static RCMTimerTr mtimer_tr = null;


		// Трэды
		public static RCWorkerTr worker_tr = null;

		// событийный менеджер базы
		public static RCDbEventerTr db_eventer_tr = null;


    // интерактивное взаимодействие с сокет сервером RS-net
    public static RCIntTr int_tr = null;

    // нотификации
    public static RCNotifierTr not_tr = null;

    // пифы
    public static RCPifSenderTr pifs_tr = null;

    // обновлятель ЕПВВ
    public static RCP5UpdaterTr p5updater_tr = null;

    // тестовый поток - опрашиватель
    public static RCTestTr test_tr = null;




    // -------------------------------------------------
    // локер для блокировк таблиц в базе - ждем пока не снимут локы
    public static RLocker tr1 = new RLocker("werwerwer");


    // системные сообщения
    public static RLocker locker_sys_messages = new RLocker("temporary_rules");
    public static List<String> sys_messages = new List<String>();

    
    // календарь рабочих дней
		protected static RCWorkCalendar work_cal = null;
		protected static RLocker work_cal_lock = new RLocker("RCWorkCal_locker");


		public static String user_sess_guid = "";
		public static String user_sess_name = "";



		// глобальная очередь почтовых отправок
		public static RCSendMailQueue send_mail_queue = null;


    // Объект подлючения к базе для основного потока-консольки
    protected static PsDb int_db = null;

    public static DateTime build_dt = new DateTime(2026, 12, 1);

    public static double cba_scan_timeout_sec = 45;
    public static double cba_scan_timeout_sec_treshold = 40;

    //------------------------------------------------------------------------------------------
    // получить соединение с базой
    public static PsDb get_int_db_conn()
    {
      // !!! Работает только в основноый поток (Invoke/BeginInvoke/InvokeRequired)

      UInt64 errClass = 0;
      // Returns null while the database is marked inactive. Callers must handle null.
      if (!TrGlobal.app_stater.is_db_active(out errClass))
        return null;

      // ---------- создаем коннект, если соединения нет ----
      try
      {
        // int_db is a single static connection with no lock, so it may be used only from the UI
        // thread.
        if (int_db == null)
          int_db = new PsDb();

        // соединение проверяем только для основного потока, для отдельных потоков - свои соединения
        if (!int_db.is_connected(errClass))
        {
          // перелогин - выставляем базу сперва!
          RPsDbConfig cconf = TrGlobal.global_options.get_current_db_config();

          // будет установлено соединение и установлены глобальные опции
          int_db.connect(cconf, true, errClass);
        }
      }
      catch (RexDbException)
      {
        // ошибка подключения
        return null;
      }
      return int_db;
    }
    // -------------------------------------------------


    public static void del_temp_rule_by_id(long _id)
		{
      lock (temp_rules_locker)
			{
				// Only the first rule with a matching id is removed. Duplicates, if any, stay in
				// the list.
				for (int i = 0; i < temporary_rules.Count; i++)
				{
					if (temporary_rules[i].get_id() == _id)
					{
            temporary_rules.RemoveAt(i);
						return;
					}
				}
			} // lock
		}


		// получить копию пользователя вне блока атомарности
		public static RCUserPermissions get_user_data()
		{
      RCUserPermissions ret = null;

      // A copy is taken under the user_data lock, so callers read permissions without holding it.
      lock (user_data.locker)
		  {
				ret = new RCUserPermissions(user_data);
			}

		  return ret;
		}
  }

  public class WerbaContext
  {
    public const bool useW = false;


	protected BrateTor.VerbaOw w_ptr;

    // конструктор
    public WerbaContext()
    {
      w_ptr = new BrateTor.VerbaOw();
    }

    // шифрование файла _from-->_to
    public Boolean encrypt_file(String in_file, String out_file, RCWerbaContact c_from, RCWerbaContact c_to, out String err_txt)
    {
      err_txt = "";

      // не должно быть неверного параметра
      if ((c_from == null) || (c_to == null))
      {
        err_txt = "Неопределенный параметр(FROM,TO) процедуры!";
        throw new SystemException(err_txt);
      }

      // должна совпасть конфигурация
      RCWerbaConf wf = c_from.get_w_conf_ptr();
      // Reference comparison: both contacts must point to the very same RCWerbaConf object,
      // because one init_crypt call serves both keys.
      if (wf != c_to.get_w_conf_ptr())
      {
        err_txt = "У параметров FROM,TO должны быть одинаковые конфигурации!";
        return false;
      }

      // init_crypt throws on a library error and never returns false, so a failed init arrives as
      // an exception.
      if (!init_crypt(wf, out err_txt)) 
        return false;

      // функция может пихнуть exception
      String toSser = wf.get_ser_number_st();

      Boolean recd;
	  int res = w_ptr.EnCryptFileEx(in_file, out_file, c_from.get_enkey_full_st(),
        c_to.get_enkey_full_st(), crypt_path_base, out recd);

      
      // The library reports success as 0 or less and failure as a positive code. VerbaErrText
      // turns the code into text.
      if (res > 0)
      {
        // ошибка
        err_txt = "Ошибка выполнения VerbaOw.EnCryptFile\r\n";
        err_txt += "  in_file = " + in_file + "\r\n";
        err_txt += "  out_file = " + out_file + "\r\n";
        err_txt += "  from = " + c_from.get_short_numb().ToString() + "\r\n";
        err_txt += "  to = " + c_to.get_short_numb().ToString() + "\r\n";
        err_txt += "Extract Key Flag = " + recd.ToString() + "\r\n";
        err_txt += "  " + w_ptr.VerbaErrText(res);

        return false;
      }
      return true;
    }
    
	// подписание файла
    public Boolean sign_file(String in_file, String out_file, RCWerbaContact c_from, out String err_txt)
    {
      err_txt = "";

      // не должно быть неверного параметра
      if (c_from == null)
      {
        err_txt += " Неопределенный параметр(FROM) операции!";
        throw new SystemException(err_txt);
      }

      // должна совпасть конфигурация
      RCWerbaConf wf = c_from.get_w_conf_ptr();


      if (!init_sign(wf, out err_txt))
        return false;

      string str_key = c_from.get_sgnkey_full_st();
      // The key is passed as a char array with an added '\0' terminator, so the library receives a
      // null-terminated string.
      char[] sgn_key = new char[str_key.Length + 1];
      for (int j = 0; j < str_key.Length; j++)
      {
        sgn_key[j] = str_key[j];
      }
      sgn_key[str_key.Length] = '\0';

      int res = w_ptr.SignFile(in_file, out_file, sgn_key);


      if (res > 0)
      {
        // ошибка
        err_txt = "";
        err_txt += "  in_file = " + in_file + "\r\n";
        err_txt += "  out_file = " + out_file + "\r\n";
        err_txt += w_ptr.VerbaErrText(res);

        return false;
      }
      return true;
    }

	// подписание файла - отдельная подпись
    public Boolean sign_file_ex(String in_file, RCWerbaContact c_from, out String err_txt)
    {
      err_txt = "";

      // не должно быть неверного параметра
      if (c_from == null)
      {
        err_txt += " Неопределенный параметр(FROM) операции!";
        throw new SystemException(err_txt);
      }

      // должна совпасть конфигурация
      RCWerbaConf wf = c_from.get_w_conf_ptr();


      if (!init_sign(wf, out err_txt))
        return false;

      string str_key = c_from.get_sgnkey_full_st();
      char[] sgn_key = new char[str_key.Length + 1];
      for (int j = 0; j < str_key.Length; j++)
      {
        sgn_key[j] = str_key[j];
      }
      sgn_key[str_key.Length] = '\0';

      int res = w_ptr.SignFileSeparate(in_file, sgn_key);


      if (res > 0)
      {
        // ошибка
        err_txt = "";
        err_txt += "  in_file = " + in_file + "\r\n";
        err_txt += w_ptr.VerbaErrText(res);

        return false;
      }
      return true;
    }

    // дешифрование файла
    public Boolean decrypt_file(String in_file, String out_file, RCWerbaContact c_to, out String err_txt)
    {
      err_txt = "";

      // не должно быть неверного параметра
      if (c_to == null)
      {
        err_txt += " Неопределенный параметр(TO) операции!";
        throw new SystemException(err_txt);
      }

      // должна совпасть конфигурация
      RCWerbaConf wf = c_to.get_w_conf_ptr();


      if (!init_crypt(wf, out err_txt))
        return false;

      // функция может пихнуть exception
      wf.get_ser_number_st();

      int phaze = 0;

      // The base path comes from the static state that init_crypt just set, not directly from wf.
      int res = w_ptr.DeCryptFile(in_file, out_file, c_to.get_enkey_full_st(), crypt_path_base, out phaze);

      if (res > 0)
      {
        // ошибка
        err_txt = "";
        err_txt += "  in_file = " + in_file + "\r\n";
        err_txt += "  out_file = " + out_file + "\r\n";
        err_txt += "Err Phaze = " + phaze.ToString() + "\r\n";
        err_txt += "  to = " + c_to.get_enkey_full_st() + "\r\n";
        err_txt += "  ";
        err_txt += w_ptr.VerbaErrText(res);

        return false;
      }
      return true;
    }


    public Boolean delsign_file(String in_file, out String err_txt)
    {
      err_txt = "";

      // -1 is passed to DelSign as given, and its meaning belongs to the library.
      int res = w_ptr.DelSign(in_file, -1);

      if (res > 0)
      {
        err_txt += "  in_file = " + in_file + "\r\n";
        err_txt += "  ";
        err_txt += w_ptr.VerbaErrText(res);

        return false;
      }
      return true;
    }


    /// <summary>
    /// These flags and paths are static and shared by every WerbaContext instance, while the
    /// library object is per instance. Init, done and the path checks are not locked, so calls from
    /// several threads can interleave.
    /// </summary>
    protected static Boolean is_sign_initialized = false;
    protected static Boolean is_crypt_initialized = false;

    protected static String sign_path_secret = "";
    protected static String sign_path_base = "";
    protected static String crypt_path_secret = "";
    protected static String crypt_path_base = "";


    // подключиться/переподключиться сценарий для sign - самостоятельный
    public Boolean init_sign(RCWerbaConf wcf, out String err_txt)
    {
      err_txt = "";

      // The library is re-initialised only when the base or secret path changes. Otherwise the
      // existing session is reused.
      if ((!is_sign_initialized) || (wcf.get_path_2_base() != sign_path_base) ||
        (wcf.get_path_2_secret() != sign_path_secret))
      {
        close_sign();

        sign_path_base = wcf.get_path_2_base();
        sign_path_secret = wcf.get_path_2_secret();


        int res1 = w_ptr.SignInit(sign_path_secret, sign_path_base);
        // The flag is cleared before the result is checked, so a failed SignInit leaves the state
        // "not initialised" and the next call retries.
        is_sign_initialized = false;



        if (res1 > 0)
        {
          err_txt = "Ошибка функции SignInit\r\n";
          err_txt += "  path_secret = " + sign_path_secret + "\r\n";
          err_txt += "  path_base = " + sign_path_base + "\r\n";
          err_txt += "  ";
          err_txt += w_ptr.VerbaErrText(res1);

          // On failure this throws rather than returning false, so callers get either true or an
          // exception.
          throw new SystemException(err_txt);
        }

        is_sign_initialized = true;

      }
      return true;
    }

    public Boolean init_crypt(RCWerbaConf wcf, out String err_txt)
    {
      err_txt = "";


      // ---------------- подключиться/переподключиться сценарий для crypt - самостоятельный

      if ((!is_crypt_initialized) || (wcf.get_path_2_base() != crypt_path_base) ||
        (wcf.get_path_2_secret() != crypt_path_secret))
      {
        close_crypt();

        crypt_path_base = wcf.get_path_2_base();
        crypt_path_secret = wcf.get_path_2_secret();
        int res = w_ptr.CryptoInit(crypt_path_secret, crypt_path_base);
        // Same reset-before-check order as in init_sign, so a failed CryptoInit is retried on the
        // next call.
        is_crypt_initialized = false;

        if (res > 0)
        {
          // ошибка
          String st = "Ошибка CryptoInit\r\n";
          st += "  path_secret = " + crypt_path_secret + "\r\n";
          st += "  path_base = " + crypt_path_base + "\r\n";

          st += "  ";
          st += w_ptr.VerbaErrText(res);
          err_txt = st;
          throw new SystemException(err_txt);
        }
        is_crypt_initialized = true;
      }
      return true;
    }

    // отключиться
    public void close_all()
    {
      close_sign();

      close_crypt();
    }

    public void close_sign()
    {
      if (is_sign_initialized)
      {
        // The flag is checked first, so SignDone runs only after a successful SignInit and
        // close_sign can safely be called more than once.
        w_ptr.SignDone();
        is_sign_initialized = false;
      }
    }

    public void close_crypt()
    {
      if (is_crypt_initialized)
      {
        w_ptr.CryptoDone();
        is_crypt_initialized = false;
      }
    }
  }

  public class xml_utils
  {
    // ----------- убираем xml-preambula
    public static void remove_xml_preambule(String xml_full_f_path)
    {
      byte[] fc = File.ReadAllBytes(xml_full_f_path);

      Int32 first_A = 0;
      Int32 i;

      for (i = 0; i < fc.Length; i++)
      {
        // 0x3C is '<'. Everything before the first '<' is dropped, such as a byte-order mark or
        // stray leading bytes.
        if (fc[i] == 0x3C)
        {
          first_A = i;
          break;
        }
      }

      // With '<' already at offset 0, or with no '<' at all, the file is left untouched.
      if (first_A > 0)
      {
        byte[] xt = new byte[fc.Length - first_A];
        Int32 k = 0;
        for (i = first_A; i < fc.Length; i++)
        {
          xt[k++] = fc[i];
        }

        File.WriteAllBytes(xml_full_f_path, xt);
      }
    }
    

    // formation_child_elem_value_date_time  --------------------
    // сформировать дочерний элемент со значением даты и времени
    public static String form_child_elem_value_date_time1(String elem_name, DateTime elem_val)
    {
      // MinValue and MaxValue act as "no date" and produce an element with a single space. Seconds
      // are written with no fraction and no zone.
      if (elem_val != DateTime.MaxValue && elem_val != DateTime.MinValue)
        return "<" + elem_name + ">" + elem_val.ToString("yyyy-MM-ddTHH:mm:ss") + "</" + elem_name + ">\r\n";
      else
        return "<" + elem_name + "> </" + elem_name + ">\r\n";
    }

    // получить датувремя из строки формата "2012-01-12T11:22:33"
    public static DateTime read_date_time_type1(String st)
    {
      // Positions are fixed as "yyyy-MM-ddTHH:mm:ss", and the separator characters are not
      // checked. Extra trailing characters are ignored. The DateTime constructor throws on
      // out-of-range parts such as month 13, and so does Substring on null.
      if (st.Length < 19)
        return DateTime.MinValue;

      int y, m, d;
      int h, min, s;

      if (int.TryParse(st.Substring(0, 4), out y)
        && int.TryParse(st.Substring(5, 2), out m)
        && int.TryParse(st.Substring(8, 2), out d)
        && int.TryParse(st.Substring(11, 2), out h)
        && int.TryParse(st.Substring(14, 2), out min)
        && int.TryParse(st.Substring(17, 2), out s))
        return new DateTime(y, m, d, h, min, s);

      return DateTime.MinValue;
    }
    // получить дату из строки формата "12.01.2012"
    public static DateTime read_date_time_type2(String st)
    {
      // Exactly "dd.MM.yyyy". For example, "12.01.2012" gives 12 January 2012. Invalid day or
      // month values throw from the constructor rather than returning MinValue.
      if (st.Length != 10)
        return DateTime.MinValue;

      int y, m, d;
      if (int.TryParse(st.Substring(6, 4), out y)
        && int.TryParse(st.Substring(3, 2), out m)
        && int.TryParse(st.Substring(0, 2), out d))
      {
        return new DateTime(y, m, d);
      }

      return DateTime.MinValue;
    }

    // получить время из строки формата (ЕФРСБ)
    public static DateTime read_time_type_1459(String st, DateTime date_comp)
    {
      if (st.Length != 8)
        return DateTime.MinValue;

      int h, min, s;
      if (int.TryParse(st.Substring(0, 2), out h)
        && int.TryParse(st.Substring(3, 2), out min)
        && int.TryParse(st.Substring(6, 2), out s))
      {
        // Only the date part of date_comp is used, and its time and Kind are dropped. The result
        // has Unspecified kind.
        return new DateTime(date_comp.Year, date_comp.Month, date_comp.Day, h, min, s);
      }

      return DateTime.MinValue;
    }

    // новый тип для новой схемы - дата в виде ДД.ММ.ГГГГ
    // время ЧЧ:ММ:СС (опционально)
    public static DateTime read_date_time_type4512(String date_st, String time_st = "")
    {
      if (date_st.Length != 10)
        return DateTime.MinValue;

      int y, m, d;
      if (int.TryParse(date_st.Substring(6, 4), out y)
        && int.TryParse(date_st.Substring(3, 2), out m)
        && int.TryParse(date_st.Substring(0, 2), out d))
      {
        // время не задано - только дата
        if (string.IsNullOrEmpty(time_st))
          return new DateTime(y, m, d);

        // парсим время
        int tyh, tym, tds;


        // When a time is given but is not exactly "HH:mm:ss", the whole value becomes MinValue
        // rather than a date-only result.
        if (time_st.Length == 8 &&
          int.TryParse(time_st.Substring(0, 2), out tyh)
          && int.TryParse(time_st.Substring(3, 2), out tym)
          && int.TryParse(time_st.Substring(6, 2), out tds))
          return new DateTime(y, m, d, tyh, tym, tds);
      }

      return DateTime.MinValue;
    }

    // новый тип для новой схемы - дата в виде ГГГГММДД
    public static DateTime read_date_time_type4512_dc(String st)
    {
      return read_date_time_type4(st);
    }


    // получить датувремя из строки формата стандарта СМЭВ XML
    // Стандарт XML Дата-Время
    //
    //  Примеры XML-представлений date-time значений:
    // 2002-05-30T09:00:00
    // 2002-05-30T09:30:10.5
    // 2002-05-30T09:30:10.5Z
    // 2002-05-30T09:30:10+04:00
    // 2002-05-30
    //
    public static DateTime read_date_time_xml_smev(String st)
    {
      // Never throws on bad text and returns DateTime.MinValue instead. A null argument also ends
      // here, because Trim throws inside the try.
      try
      {
        // убрать пробелы
        st = st.Trim();

        if (st == "")
          return DateTime.MinValue;

        // минимальная длина строка
        if (st.Length >= 10)
        {
          // год-месяц-
          int y_ear = 0, mont = 0, da = 0;
          if (int.TryParse(st.Substring(0, 4), out y_ear)
            && int.TryParse(st.Substring(5, 2), out mont)
            && int.TryParse(st.Substring(8, 2), out da))
          {
            // если есть часы, минуты, секунды
            if (st.Length >= 19)
            {
              // если T (10)
              // если ":" (13), (16)
              if (st[10] == 'T' && st[13] == ':' && st[16] == ':')
              {
                // час-минута-секунда поехали
                int hou = 0, min = 0, sec = 0;
                if (int.TryParse(st.Substring(11, 2), out hou)
                  && int.TryParse(st.Substring(14, 2), out min)
                  && int.TryParse(st.Substring(17, 2), out sec))
                {
                  int next_c = 19;

                  // если есть точка — то еще разобрать доли секунды - но мы их пропускаем
                  if (st.IndexOf('.') == next_c)
                  {
                    next_c++;
                    for (int i = 0; st.Length > next_c && i < 3; next_c++,i++)
                    {
                      if (!char.IsDigit(st[next_c]))
                        break;
                    }
                  }

                  // есть завершающий символ TimeZone -
                  // 'Z' - время 0
                  DateTimeKind dk = DateTimeKind.Local;
                  Int32 add_h = 0;
                  if (next_c < st.Length)
                  {
                    if (st[next_c] == 'Z' || st[next_c] == 'z')
                      dk = DateTimeKind.Utc;
                    else if (st[next_c] == '+' || st[next_c] == '-')
                    {
                      dk = DateTimeKind.Utc;
                      if (st.Length > next_c + 2 && char.IsDigit(st[next_c + 1]) && char.IsDigit(st[next_c + 2]))
                      {
                        // Only the two-digit hour of the offset is read; offset minutes are
                        // ignored, so "+05:30" shifts by 5 hours, not 5.5. A sign with no two
                        // digits after it still marks the value as UTC, with no shift.
                        add_h = int.Parse(st.Substring(next_c + 1, 2));
                      }

                      if (st[next_c] == '-')
                        add_h = -add_h;
                    }
                  }

                  DateTime ret_dt;


                  // если время например +04:00 - минус 4 часа с полученного
                  ret_dt = new DateTime(y_ear, mont, da, hou, min, sec, dk);

                  // The offset is subtracted to bring the wall time to UTC. For example,
                  // "2002-05-30T09:30:10+04:00" gives 09:30:10 minus 4 hours, which is 05:30:10
                  // UTC, then converted to machine local time.
                  if (add_h != 0)
                    ret_dt = ret_dt.AddHours(- add_h);

                  // ToLocalTime treats a Local-kind value as already local. Input with no zone
                  // suffix is therefore returned unchanged, and only 'Z' or '+/-' input is
                  // shifted.
                  return ret_dt.ToLocalTime();
                }
              }
            }
            else
            {
              // A string of 10 to 18 characters is taken as date only, whatever follows position
              // 10. A 19+ character string without 'T' and ':' at positions 10, 13 and 16 falls
              // through to MinValue.
              return new DateTime(y_ear, mont, da);
            }
          } // год-месяц-
        } // минимальная длина
      }
      catch (Exception e)
      {
        // исключения
      }

      return DateTime.MinValue;
    }


    // получить дату в формате "2012-09-04"
    public static DateTime read_date_time_type3(String st)
    {
      if (st.Length < 10)
        return DateTime.MinValue;

      int y_ear, mont, da;
      if (int.TryParse(st.Substring(0, 4), out y_ear)
        && int.TryParse(st.Substring(5, 2), out mont)
        && int.TryParse(st.Substring(8, 2), out da))
      {
        return new DateTime(y_ear, mont, da);
      }

      return DateTime.MinValue;
    }

    // получить дату в формате "20120904"
    public static DateTime read_date_time_type4(String st)
    {
      if (st.Length != 8)
        return DateTime.MinValue;

      int y_ear, mont, da;
      if (int.TryParse(st.Substring(0, 4), out y_ear)
        && int.TryParse(st.Substring(4, 2), out mont) && mont <= 12
        && int.TryParse(st.Substring(6, 2), out da) && da <= 31)
      {
        return new DateTime(y_ear, mont, da);
      }

      return DateTime.MinValue;
    }

    
    // тип даты - 2 цифры год, месяц, день (AZV)
    // получить дату в формате "131017"
    public static DateTime read_date_time_type5(String st)
    {
      if (st.Length != 6)
        return DateTime.MinValue;

      int y_ear, mont, da;
      if (int.TryParse(st.Substring(0, 2), out y_ear)
        && int.TryParse(st.Substring(2, 2), out mont) 
        && int.TryParse(st.Substring(4, 2), out da))
      {
        // Two-digit years always map to the 2000s. For example, "131017" gives 17 October 2013.
        return new DateTime(2000 + y_ear, mont, da);
      }

      return DateTime.MinValue;
    }




    // заменить символы (< > &) перед вставкой значения элемента - иначе невалидный xml
    // <Identification> + str_to_xml(val) + </Identification>
    public static string str_to_xml(String arg)
    {
      String retVal = "";

      if (arg != null)
      {
        for (int i = 0; i < arg.Length; i++)
        {
          // Only '<', '>' and '&' are escaped. Quotes are left as is, so the result is meant for
          // element text, not attribute values. A null argument gives an empty string.
          if (arg[i] == '<')
          {
            // Concatenating strings in a loop costs time proportional to the square of the length,
            // which matters only for long values.
            retVal += "&lt;";
          }
          else if (arg[i] == '>')
          {
            retVal += "&gt;";
          }
          else if (arg[i] == '&')
          {
            retVal += "&amp;";
          }
          else
            retVal += arg[i];
        }
      }
 
      return retVal;
    }

    public static String xml_to_str(String xml)
    {
      // Returns the text as is and does not unescape entities.
      return xml;
    }


    // formation_child_elem_value  --------------------
    // сформировать дочерний элемент значением как строка
    public static String form_child_elem_value(String elem_name, String elem_val)
    {
      return "<" + elem_name + ">" + str_to_xml(elem_val) + "</" + elem_name + ">\r\n";
    }

    // formation_child_elem_value_int  --------------------
    // сформировать дочерний элемент значением как int
    public static String form_child_elem_value_int(String elem_name, int elem_val)
    {
      // ToString uses the current culture, but for int this gives plain digits with a leading '-'
      // for negatives.
      return "<" + elem_name + ">" + elem_val.ToString() + "</" + elem_name + ">\r\n";
    }

    // формирует список из элемента либо возвращает пустоту
    public static String form_string_list_value(String elem_name, List<string> values)
    {
      String ret = "";

      if (values != null)
      {
        // Each value becomes its own element with the same name. A null or empty list gives an
        // empty string, so the element is omitted.
        for (int q = 0; q < values.Count; q++)
        {
          // лучше повым элементов, чем сам список элементов
          ret += form_child_elem_value(elem_name, values[q]);
        }
      }

      return ret;
    }

    // переделка bool в неправильный xml тип
    public static String bool_to_xml_str(Boolean val, String tag_name = "")
    {
      String retval = "";

      if (val)
        retval = "true";
      else
        retval = "false";

      // An empty tag_name returns just "true"/"false", which lets the caller build the element
      // itself.
      if (tag_name != "")
        return "<" + tag_name + ">" + retval + "</" + tag_name + ">\r\n";

      return retval;
    }
  }

}
