/*
 * Holds PostgreSQL connection settings, reads and writes them as an IxvoBexDbProperties XML
 * fragment, and builds a connection string from them. ip_str holds either one "host[:port]" or a
 * comma-separated host list, and most methods branch on which form it has. For a single host,
 * parse and set_canonical fold a separate DbPort into ip_str. That is why get_connection_string
 * and is_valid read the port from ip_str and never from port_str.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml;
using System.IO;


namespace ixvobex
{
  public class RPsDbConfig
  {
    /// <summary>
    /// Set true only after parse succeeds; the copy constructor copies it and clear resets it.
    /// </summary>
    private bool is_valig_config;
    public string ip_str = "";
    public string user_str = "";
    public string port_str = "";
    public string ssl_str = "";
    public string pwd_str = "";
    public string db_str = "";
    public string encoding_str = "";

    public RPsDbConfig()
    {
      this.clear();
    }

    public RPsDbConfig(RPsDbConfig _other)
    {
      this.clear();
      if (_other == null)
        return;
      this.is_valig_config = _other.is_valig_config;
      this.ip_str = _other.ip_str;
      this.user_str = _other.user_str;
      this.port_str = _other.port_str;
      this.pwd_str = _other.pwd_str;
      this.ssl_str = _other.ssl_str;
      this.db_str = _other.db_str;
      this.encoding_str = _other.encoding_str;
    }

    /// <summary>
    /// Constant "primary", used as Target Session Attributes in multi-host connection strings.
    /// </summary>
    public string get_preffered_multy_host_role()
    {
        return "primary";        
    }

    /// <summary>
    /// Multi-host means more than one non-empty comma part: "h1:5432,h2:5432" gives 2 parts and
    /// true, while "h1:5432," gives 1 part and false.
    /// </summary>
    private bool is_multy_host_active()
    {
        if (ip_str.Trim() != "")
        {
            string[] arr = ip_str.Split(new string[] { "," }, StringSplitOptions.RemoveEmptyEntries);
            if ((arr != null) &&(arr.Length > 1))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Returns an empty array for a single host, so the loop in is_valid only ever sees multi-host
    /// parts.
    /// </summary>
    private string[] get_muly_host_str_array()
    {
        if (ip_str.Trim() != "")
        {
            string[] arr = ip_str.Split(new string[] { "," }, StringSplitOptions.RemoveEmptyEntries);
            if ((arr != null) && (arr.Length > 1))
            {
                return arr;
            }
        }
        return (new string[0]);
    }

    protected string get_multy_host_addr_string()
    {
        // Trims the string and removes just one trailing semicolon; the result is used both for
        // display and as the Host= value.
        string r_s = ip_str.Trim();
        if (r_s.EndsWith(";"))
        {
            r_s = r_s.Remove(r_s.Length - 1);
        }
        return r_s;
    }

    /// <summary>
    /// Takes the text after the first colon and round-trips it through int: "db1: 05432" gives
    /// "5432", while "db1", "db1:" and "db1:abc" all give "".
    /// </summary>
    protected string get_single_host_port()
    {
        if (ip_str.Trim() != "")
        {
            string[] arr = ip_str.Split(new string[] { ":" }, StringSplitOptions.None);
            if ((arr != null) && (arr.Length > 1))
            {
                string port_s = arr[1];
                if (!String.IsNullOrEmpty(port_s))
                {
                    int port = 0;
                    if (int.TryParse(port_s.Trim(), out port))
                    {
                        return port.ToString();                        
                    }
                }                    
            }
        }
        return "";
    }

    /// <summary>
    /// Everything before the first colon, so "db1:5432" gives "db1", and an ip_str without a colon
    /// is returned unchanged.
    /// </summary>
    protected string get_single_host_addr_wo_port()
    {
        if (ip_str.Trim() != "")
        {
            string[] arr = ip_str.Split(new string[] { ":" }, StringSplitOptions.None);
            if ((arr != null) && (arr.Length > 0))
            {
                return arr[0];
            }
        }
        return "";
    }
    
    /// <summary>
    /// port_str is never used here; the port must already be part of ip_str, for example "db1:5432"
    /// giving "Server=db1; Port=5432; ...".
    /// </summary>
    public string get_connection_string(bool enc_not_used = false)
    {
        string str;
        if (is_multy_host_active())
        {
            //мультихостовая работа
            str = "Host=" + get_multy_host_addr_string() + "; ";
            // The whole host list goes into Host unchanged, each entry carrying its own port.
            str += "User Id = " + this.user_str + "; Password = " + this.pwd_str + "; Database = " + this.db_str+";Target Session Attributes="+get_preffered_multy_host_role();
        }
        else
        {            
            str = "Server=" + get_single_host_addr_wo_port() + "; Port=" + get_single_host_port() + "; User Id=" + this.user_str + "; Password=" + this.pwd_str + "; Database=" + this.db_str;
        }
            
        // sslmode is appended as stored; the value require, in any letter case, also adds Trust
        // Server Certificate=true.
        if (ssl_str != "")
        {
            str += "; sslmode=" + this.ssl_str;
            if (ssl_str.ToLower() == "require")
            {
                str += "; Trust Server Certificate=true";
            }
        }
        // The prefix is always Encoding='UTF8', whatever encoding_str holds, and only when
        // enc_not_used is true and encoding_str is non-empty.
        if (encoding_str.Length > 0)
        {
          if (enc_not_used == true)
          {
            str = "Encoding='UTF8'; " + str;
          }
        }
        return str;
    }

    /// <summary>
    /// Compares all seven string fields by exact text but not the validity flag; _other must not be
    /// null.
    /// </summary>
    public bool is_equal(RPsDbConfig _other)
    {
      if ((this.user_str == _other.user_str) &&
         (this.ip_str == _other.ip_str) &&
         (this.port_str == _other.port_str) &&
         (this.ssl_str == _other.ssl_str) &&
         (this.pwd_str == _other.pwd_str) &&
         (this.db_str == _other.db_str) &&
         (this.encoding_str == _other.encoding_str))
      {
        return true;
      }

      return false;
    }

    public RPsDbConfig(string _Xml_Str)
    {
      // parse's result is dropped; on failure every field is left cleared.
      parse(_Xml_Str);
    }

    public string get_info_crln_str()
    {
        string str = "Хост: " + get_multy_host_addr_string() + "\r\n";
        str += "Название БД: ";
        str += db_str + "\r\n";
        return str;
    }

    public string get_short_str()
    {
      string s_str = "'" + db_str +"' (" + get_multy_host_addr_string();
      s_str += ")";
      return s_str;
    }

    public string get_trace_str()
    {
        return get_short_str() + ", user=" + get_user_str();
    }

    /// <summary>
    /// Multi-host lists need every part to contain a colon and no semicolon, so "h1:5432,h2" and
    /// "h1:1,h2:2;" both fail. A single host needs an address and a numeric port inside ip_str.
    /// Both forms also need a user, a database and a password.
    /// </summary>
    public bool is_valid()
    {
        bool port_tune_ok = false;
        if (is_multy_host_active() == true)
        {
            string[] r_arr = get_muly_host_str_array();
            if (r_arr.Length > 1)
            {
                port_tune_ok = true;
            }
            foreach (string s in r_arr)
            {
                if (string.IsNullOrEmpty(s) == true)
                {
                    port_tune_ok = false;
                    break;
                }
                if (s.Contains(";") == true)
                {
                    port_tune_ok = false;
                    break;
                }
                if (s.Contains(":") == false)
                {
                    port_tune_ok = false;
                    break;
                }                
            }           
        }
        else
        {
            port_tune_ok = true;
            if (get_single_host_addr_wo_port() == "")
            {
                port_tune_ok = false;
            }
            if (get_single_host_port() == "")
            {
                port_tune_ok = false;
            }
        }

        if (port_tune_ok && this.user_str != "" && this.db_str != ""&& this.pwd_str!="")
            return true;
        else
            return false;
    }

    protected void clear()
    {
      this.ip_str = "";
      this.user_str = "";
      this.port_str = "";
      this.pwd_str = "";
      this.db_str = "";
      this.ssl_str = "";
      this.encoding_str = "";
      this.is_valig_config = false;
    }
    /// <summary>
    /// Only the password passes through xml_utils.str_to_xml; the other values are inserted as they
    /// are, and the output is the form parse reads back.
    /// </summary>
    public string get_xml_str()
    {
      string xml_str = "<IxvoBexDbProperties>\r\n";
      xml_str=xml_str+"<DbName>"+this.db_str+"</DbName>\r\n";
      xml_str = xml_str + "<DbHostAddr>" + this.ip_str+ "</DbHostAddr>\r\n";
      xml_str = xml_str + "<DbUserName>" + this.user_str+ "</DbUserName>\r\n";
      xml_str = xml_str + "<DbPort>" + this.port_str+ "</DbPort>\r\n";
      xml_str = xml_str + "<SslMode>" + this.ssl_str + "</SslMode>\r\n";
      xml_str = xml_str + "<DbUserPwd>" + xml_utils.str_to_xml(this.pwd_str) + "</DbUserPwd>\r\n";
      xml_str = xml_str + "<ClientEncoding>" + this.encoding_str + "</ClientEncoding>\r\n";
      xml_str = xml_str +"</IxvoBexDbProperties>";
      return xml_str;
    }

    protected bool parse(string _xml_str)
    {
      // Fields are cleared first, so a failed parse never leaves earlier values behind.
      this.clear();
      if (_xml_str.Trim() == "")
        return false;
      XmlDocument doc = new XmlDocument();
      // With a null resolver, XmlDocument does not fetch external resources while loading;
      // malformed XML still throws from Load.
      doc.XmlResolver = null;
      StringReader reader = new StringReader(_xml_str);
      doc.Load(reader);
      // The indexer returns null when the root tag is missing, which the next check turns into
      // false.
      XmlNode property_list = doc.GetElementsByTagName("IxvoBexDbProperties")[0];

      if (property_list == null)
        return false;
      XmlElement element = null;
      string some_val = "";
      //перечень обязательных полей - если одного не будет - записали пустые значения
      bool user_is_loaded = false;
      bool pwd_is_loaded = false;
      bool db_is_loaded = false;
      bool ip_is_loaded = false;

      for (int i = 0; i < property_list.ChildNodes.Count; i++)
      {
        // Every child of the root must be an element; a comment node would make this cast throw.
        element = (XmlElement)property_list.ChildNodes[i];
        some_val = "";
        // Only a first child that is a text node is read, trimmed; an empty value is skipped, so a
        // blank required field counts as missing.
        if ((element.HasChildNodes == true) && ((element.ChildNodes[0].NodeType == XmlNodeType.Text)))
          some_val = element.ChildNodes[0].Value.Trim();
        if (some_val != "")
        {
          if (element.Name == "DbName")
          {
            this.db_str = some_val;
            db_is_loaded = true;
          }
          if (element.Name == "DbHostAddr")
          {
            this.ip_str = some_val;
            ip_is_loaded = true;
          }
          if (element.Name == "DbPort")
          {
            this.port_str = some_val;
          }
          if (element.Name == "SslMode")
          {
            this.ssl_str = some_val;
          }
          if (element.Name == "DbUserName")
          {
            this.user_str = some_val;
            user_is_loaded = true;
          }
          if (element.Name == "DbUserPwd")
          {
            this.pwd_str = some_val;
            pwd_is_loaded = true;
          }
          if (element.Name == "ClientEncoding")
          {
            this.encoding_str = some_val;
          }          
        }
      }

      // Host, database, user and password are all required; if any is missing, every field is
      // cleared and false is returned.
      if ((user_is_loaded)&&(pwd_is_loaded)&&(ip_is_loaded)&&(db_is_loaded))
      {
        // если используем порт  дополнительное поле - и это не мульти-хостэ то есть одиночный
		    // то все прописываем в адрес Хоста - так надежнее, так как иногда порт пуст - и проблемы возникают
        // (фактически порт используется только в кач-ве дополнительного поля)
        if ((this.port_str != "") && (is_multy_host_active() == false) && (get_single_host_port() == ""))
        {
            // For example, DbHostAddr "db1" with DbPort "5432" becomes ip_str "db1:5432" with an
            // empty port_str; multi-host lists and addresses that already carry a port are left
            // alone.
            this.ip_str = this.ip_str + ":" + this.port_str;
            this.port_str = "";
        }
        is_valig_config = true;
        return true;
      }
      this.clear();
      return false;      
    }

    //исправление конфига - так чтобы он был каноническим и можно было его валидировать
    public void set_canonical()
    {
        //если порт "0" - удаляем - а то не подключимся
        if ((this.port_str == "0") && (get_single_host_port()!=""))
        {
            // A port of "0" is dropped only when ip_str already carries a port, so "db1:5432" plus
            // "0" keeps just "db1:5432".
            port_str = "";
        }

        //если порт -есть - используется (фактически только как доп.поле - и не используем для мульти-хостов)
        //а вместе с именем Хоста - пихаем в формат имя_хоста:порт - для одиночных
        if ((this.port_str != "") && (is_multy_host_active()==false) && (get_single_host_port()==""))
        {
            // Same folding rule as in parse, so configs built by hand reach the form that is_valid
            // and get_connection_string expect.
            this.ip_str = this.ip_str + ":" + this.port_str;
            this.port_str = "";
        }
    }

    public string get_serv_ip_str()
    {
      return ip_str;
    }

    public string get_port_str()
    {
      return port_str;
    }
    public string get_user_str()
    {
      return this.user_str;
    }
    public string get_pwd_str()
    {
      return pwd_str;
    }

    public string get_db_str()
    {
      return db_str;
    }

    public string get_encoding_str()
    {
      return encoding_str;
    }


  }
}
