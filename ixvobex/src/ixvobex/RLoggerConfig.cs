using System;
using System.Xml;
using System.IO;
using System.Windows.Forms;

namespace ixvobex
{
    // это конфигурация логгера, нужно разные логгеры конфигурить по разному,
    // так как теперь в оболочке могут быть службы или самостоятельные приложения
    class RLoggerConfig
    {
        // базовый каталог
        string base_dir;

        // создан ли он, чтобы не было блокировок каталогов при работе в многопоточном режиме.
        bool was_dir_created;

        // параметры по умолчанию, согласно требованиям
        public const int default_day_depth              = 5;
        /// <summary>
        /// This is the configuration file name offered as the default; the constructor reads
        /// whatever name it is given.
        /// </summary>
        public const string deafult_serv_log_cfg_fname  = "rcoll_logger_conf.xml";

        // параметры, которые теперь можно грузить из конфигурационного файла.
        ELogLevel   system_level   = ELogLevel.UA_LOG_TRACE;
        bool        is_client_app   = true;
        int         day_depths      = default_day_depth;
        bool        trace_mode_on;
        // конфигуратор, так как мы работаем с несколькими приложениями
        // то логгер должен знать с чем он там работает.
        public RLoggerConfig(string short_name, string dir_path, bool _is_client_app)
        {
            is_client_app   = _is_client_app;
            string dir_name = dir_path;
            // The directory must be non-empty; an empty string throws here because index -1 is
            // read.
            if(dir_name[dir_name.Length-1] != '\\')
                dir_name += "\\";
            string full_name = dir_name + short_name;
            
            // A missing configuration file is not an error; the defaults above are kept.
            if( File.Exists(full_name) )
                load_from_config(full_name);
            
            // The base directory always ends with a backslash, which get_log_dir and
            // get_full_log_f_name rely on when they append "logs".
            base_dir        = dir_name;
        }

        public string get_short_log_name(DateTime dt)
        {
            string ret_val = "rc_serv_log_";
            if( is_client_app )
                ret_val = "rc_log_";
            // One file per day, e.g. a client application on 2 March gets rc_log_ followed by that
            // date in yyyy-MM-dd form and .txt.
            ret_val += dt.ToString("yyyy-MM-dd");
            ret_val += ".txt";
            return ret_val;
        }

        // нужно для установки нормального базового дира при работе из консоли
        public void set_base_logs_dir( string dir_path )
        {
            // The path is stored as given, so it must already end with a backslash for the log
            // folder path to be built right.
            base_dir = dir_path;
        }

        // каталог, в котором хранятся логи
        public string get_log_dir()
        {
            return base_dir + "logs\\";
        }

        // получает имя файла в каталоге где осуществляется лог
        public string get_full_log_f_name()
        {
            string  full_name = base_dir + "logs";
            // The folder check runs once per configuration object, so a log folder deleted later
            // is not recreated.
            if( !was_dir_created )
            {
                if (!Directory.Exists(full_name))
                    Directory.CreateDirectory(full_name);
                was_dir_created = true;
            }
            full_name += "\\";
            return full_name + get_short_log_name(DateTime.Now);
        }

        // экспорт конфигурации в файл
        // стоит использовать для приложений, при запуске консольной службы
        public void export_to_file(string full_f_name)
        {
            XmlDocument xml_doc = new XmlDocument();
            // LogLevel is not exported, so a file written here and loaded back keeps the default
            // trace level.
            xml_doc.LoadXml("<?xml version=\"1.0\" encoding=\"windows-1251\"?><IxvoBexLogProperties/>");
            XmlElement xml_elements_node = xml_doc.DocumentElement;

            // глубина хранения логов в днях
            XmlElement el_depth_days = xml_doc.CreateElement("LogDepthDays");
            el_depth_days.InnerXml = this.day_depths.ToString();
            xml_elements_node.AppendChild(el_depth_days);

            XmlElement el_trace_mode = xml_doc.CreateElement("TraceMode");
            el_trace_mode.InnerXml = this.trace_mode_on.ToString();
            xml_elements_node.AppendChild(el_trace_mode);


            xml_doc.Save(full_f_name);
        }

        // загружает необходимые параметры из его конфигурационного файла.
        protected void load_from_config(string full_f_cfg_path)
        {
            try
            {
                XmlDocument conf_xml = new XmlDocument();
                XmlDocument scheme_xml = new XmlDocument();
                conf_xml.Load(full_f_cfg_path);
                XmlNodeList node_list = conf_xml.GetElementsByTagName("IxvoBexLogProperties");                
                if (node_list.Count > 0)
                {
                    XmlNode node = node_list[0];
                    XmlElement lev_dom_el = null;
                    for (int i = 0; i < node.ChildNodes.Count; ++i)
                    {
                        if (node.ChildNodes[i].Name == "LogLevel")
                            lev_dom_el = (XmlElement)node.ChildNodes[i];
                        if (node.ChildNodes[i].Name == "LogDepthDays")
                        {
                            string _t = ((XmlElement)node.ChildNodes[i]).InnerText.Trim();
                            if( _t != "" )
                                day_depths = int.Parse(_t);
                        }
                        if (node.ChildNodes[i].Name == "TraceMode")
                        {
                            string _t = ((XmlElement)node.ChildNodes[i]).InnerText.Trim();
                            if( _t != "" )
                                trace_mode_on = bool.Parse(_t);
                        }
                    }

                    if (lev_dom_el != null)
                        system_level = (ELogLevel)int.Parse(lev_dom_el.GetAttribute("system_level"));
                }

            }
            catch (SystemException exc)
            {
                // это логирование тоже может отказать, когда мы запускаем unpack.exe
                // глобальный логгер никак не успеет перенастроится.
                new REvent(ELogLevel.UA_LOG_ERROR, ELogType.UA_LOGT_SYSTEM, exc.Message, exc.Message).log();
                //Это показывается для ухода от ошибок 5 - При работе в некоторых случаях конфигурационные файлы запираются
                if(is_client_app == true)
                	base_utils.ShowErrorMessage("Возникла ошибка при загрузки конфигурационного файла.\r\nЕсли в вашей системе включен UAC, пожалуйста поставте в свойствах запуска программы - режим запуска от администратора!", "");
                // Values parsed before the failure stay in effect, but the exception still aborts
                // construction of the configuration.
                throw new RexBaseException(exc);
            }
        }

        //--------------------------------------------------------------------------------------
        // Здесь уже открытые методы:
        public void set_day_depth(int _new_val)
        {
            day_depths = _new_val;
        }

        public int  get_day_depth
        {
            get { return this.day_depths; }
        }

        public bool get_trace_mode
        {
            get { return this.trace_mode_on; }
        }

        public void set_trace_mode(bool _is_trace_mode_on)
        {
            this.trace_mode_on = _is_trace_mode_on;
        }
    }
}
