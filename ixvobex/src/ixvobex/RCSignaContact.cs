using System;
using System.Windows.Forms;
using Microsoft.Win32;
using System.IO;
using System.Xml;
using System.Xml.Serialization;
using Npgsql;

namespace ixvobex
{
    /// <summary>
    /// контект подписи: сервер, закрытый ключ пользователя
    /// </summary>
	public class RCSignaContact
	{
		/// <summary>
		/// Инициализировать класс контекста подписи
		/// </summary>
		/// <param name="_id">уникальный ID контекста подписи</param>
		/// <param name="_name">произвольное имя</param>
		public RCSignaContact(Int64 _id, string _name)
		{
			id = _id;
			name = _name;

			
		}
        /// <summary>
        /// Получить имя контекста подписи
        /// </summary>
        /// <returns>имя</returns>
		public string get_name()
		{
			return name;
		}
        /// <summary>
		/// Получить id контекста подписи
		/// </summary>
        /// <returns>id</returns>
		public Int64 get_id()
		{
			return this.id;
		}
        /// <summary>
        /// Установить имя
        /// </summary>
        /// <param name="_st">имя</param>
		public void set_name(string _st)
		{
			name = _st;
		}
		protected string sCert ;
		protected string sRegN ;
		protected string sKeyId ;
		protected string sOwn ;
		protected string sOwnOrg  ;
        /// <summary>
        /// Получить сертификат эцп
        /// </summary>
        /// <returns>строка с сертификатом</returns>
		public string get_cert()
		{
			if (this.sCert == null)
				return "";
			return this.sCert;
		}
        /// <summary>
		/// Получить регистрационный номер эцп
		/// </summary>
        /// <returns>регистрационный номер</returns>
        public string get_regn()
		{
			if (this.sRegN == null)
				return "";
			return this.sRegN;
		}
        /// <summary>
        /// Получить идентификатор ключа эцп
        /// </summary>
        /// <returns>идентификатор ключа</returns>
		public string get_key_id()
		{
			if (this.sKeyId == null)
				return "";
			return this.sKeyId;
		}
        /// <summary>
        /// Получить владельца ключа
        /// </summary>
		/// <returns>владелец ключа</returns>
		public string get_own()
		{
			if (this.sOwn == null)
				return "";
			return this.sOwn;
		}
        /// <summary>
        /// Получить организацию владельца ключа
        /// </summary>
		/// <returns>организация владельца ключа</returns>
		public string get_own_org()
		{
			if (this.sOwnOrg == null)
				return "";
			return this.sOwnOrg;
		}
        /// <summary>
        /// Установить сертификат эцп
        /// </summary>
        ///<param name="st">строка с сертификатом</param>
		public void set_cert(string st)
		{
			this.sCert = st;
		}
        /// <summary>
        /// Установить регистрационный номер эцп
        /// </summary>
        ///<param name="st">регистрационный номер</param>
        public void set_regn(string st)
		{
			this.sRegN = st;
		}
        /// <summary>
        /// Установить идентификатор ключа эцп
        /// </summary>
        ///<param name="st">идентификатор ключа</param>
		public void set_key_id(string st)
		{
			this.sKeyId = st;
		}
        /// <summary>
        /// установить владельца ключа
        /// </summary>
        ///<param name="st">владелец</param>
		public void set_own(string st)
		{
			this.sOwn = st;
		}
		/// <summary>
		/// установить организацию владельца ключа
		/// </summary>
		///<param name="st">наименование организации</param>
		public void set_own_org(string st)
		{
			this.sOwnOrg = st;
		}
        /// <summary>
        /// Очистить данные контекста
        /// </summary>
		public void clear_all()
		{
			this.sCert = null;
			this.sRegN = null;
			this.sKeyId = null;
			this.sOwn = null;
			this.sOwnOrg = null;
			this.name = "";
			this.id = 0;
			this.parent_conf_id = -1;
            this.cached_w_conf = null;
		}

        /// <summary>
        /// уникальный id контекста подписи
        /// </summary>
        protected Int64 id;

        /// <summary>
        /// закэшированный родительский объект контекстов подписи
        /// </summary>
        protected RCSignaConf cached_w_conf;

        /// <summary>
        /// id контейнера - общей структуры с ip серверов и закрытыми ключами пользователей ws
        /// </summary>
        protected Int64 parent_conf_id = -1;

        /// <summary>
        /// Получить ссылку на RCSignaConf - родительский класс контекста подписи
        /// </summary>
        /// <returns></returns>
        public RCSignaConf get_s_conf_ptr()
        {
            return this.cached_w_conf;
        }
        /// <summary>
        /// Закэшировать родительский объект контекстов подписи
        /// </summary>
        /// <param name="f_data">контейнер с общей структурой с ip серверов и закрытыми ключами пользователей ws</param>
        public void cache_s_conf(RCfData f_data)
        {
            this.cached_w_conf = f_data.get_sconf_by_id(this.parent_conf_id);

        }
        /// <summary>
        /// если данный контекст связан с другим 
        /// проверить, сервиса
        /// одинаковые ли у них
        /// </summary>
        /// <param name="sc"></param>
        /// <returns></returns>
        public bool compare_conf_ws_other(RCSignaContact sc)
        {
            if (this.cached_w_conf == null)
                return false;
            if (sc == null)
                return false;
            if (sc.cached_w_conf == null)
                return false;
            if (sc.cached_w_conf != this.cached_w_conf)
                return false;
            return true;
        }

        /// <summary>
        /// Получить id контейнера - общей структуры с ip серверов и закрытыми ключами пользователей ws
        /// </summary>
        /// <returns></returns>
        public Int64 get_parent_conf_id()
        {
            return this.parent_conf_id;
        }

        /// <summary>
        /// получить строку параментров контекста, для хранения в строковом настройке
        /// wconf_id+'#'+wcontact_id
        /// </summary>
        /// <returns></returns>
        public string get_strcode()
        {
            return (this.parent_conf_id.ToString() + "#" + this.id.ToString());
        }

		/// <summary>
		/// Инициализация класса контекста подписи, используя данные из таблицы базы данных s_wcontacts
		/// </summary>
		/// <param name="reader">
		/// NpgsqlDataReader с данными из таблицы s_wcontacts
		/// </param>
        /// <param name="s_confs_list">список контейнеров s_confs_list</param>
		public RCSignaContact(NpgsqlDataReader reader, RCSignaConf[] s_confs_list)
		{
			// The wcontact_id column is unboxed as int and then widened to Int64. A column of
			// another type throws InvalidCastException here.
			id = (int)reader["wcontact_id"];
			name = reader["wcontact_name"] as string;
			string xml_val = reader["xml_val"] as string;
			// wconf_id is unboxed as Int64 and then narrowed to Int32. Ids above Int32.MaxValue
			// wrap around.
			Int32 parent_conf_id = (Int32)(Int64)reader["wconf_id"];
            // load_from_xml calls clear_all, which resets parent_conf_id to -1. That is why
            // parent_conf_id is assigned after it and not before.
            this.load_from_xml(xml_val);
			this.parent_conf_id = parent_conf_id;
            for (int ci = 0; ci < s_confs_list.Length; ci++)
            {
                if (s_confs_list[ci].get_id() == parent_conf_id)
                    s_confs_list[ci].internal_add_contact(this);
            }
		}
		/// <summary>
		/// Сохранить данные контекста в базе данных
		/// </summary>
		/// <param name="db_conn">PsDb для сохранения данных</param>
		public void save_to_db_import(PsDb db_conn)
		{		
			// Only the XML goes through a parameter. The name is inlined through sql_utils.StrVal
			// and the ids are numeric.
			string xml_str_to_save = this.pack_to_xml();

				
			db_conn.do_command_query_par("INSERT INTO s_wcontacts(" +
				"wcontact_id, wcontact_name, xml_val, wconf_id)" +
				"VALUES (" + this.id.ToString() + ","
				+ sql_utils.StrVal(this.name) + ",:param01"
				+ "," + this.parent_conf_id.ToString() + ")", new string[]{ xml_str_to_save}, true );
			 
		}

		/// <summary>
		/// Сохранить данные контекста в базе данных
		/// </summary>
		/// <param name="db_conn">PsDb для сохранения данных</param>
		public void save_to_db(PsDb db_conn)
		{		
			string xml_str_to_save = this.pack_to_xml();

			bool to_update = false;
			if (db_conn.do_scalar_query("SELECT COUNT(*) as c1 FROM s_wcontacts WHERE wcontact_id = "
				+ this.id.ToString(), true) > (long)0)
			{
				to_update = true;
			}
			
			
			xml_str_to_save = this.pack_to_xml();

			if (to_update)
			{
				db_conn.do_command_query_par("UPDATE s_wcontacts SET " +
					"wcontact_name =" + sql_utils.StrVal(this.name)
					+ ", xml_val = :param01"	
					+ ", wconf_id = " + this.parent_conf_id.ToString()
					+ " WHERE wcontact_id = " + this.id.ToString(), new string[]{ xml_str_to_save }, true);
			}
			else
			{
				db_conn.do_command_query_par("INSERT INTO s_wcontacts(" +
					"wcontact_id, wcontact_name, xml_val, wconf_id)" +
					"VALUES (" + this.id.ToString() + ","
					+ sql_utils.StrVal(this.name) + ",:param01"
					+ "," + this.parent_conf_id.ToString() + ")", new string[]{ xml_str_to_save }, true );
			}
			// Each save advances s_wcontacts_state_seq, whether it inserted or updated.
			db_conn.get_seq_and_incr("s_wcontacts_state_seq");
			
		}

        public static string xml_class_name = "RCSignaContact" ;

        /// <summary>
        /// Получить строку - псевдоним контекста подписи
        /// </summary>
        /// <returns></returns>
        public string get_alias2()
        {
            return(this.name + ", " + this.get_cert());
        }

		/// <summary>
		/// Получить строку - псевдоним контекста подписи
		/// </summary>
		/// <returns></returns>
		public string get_alias(string w_conf_name)
		{
			// Alias format is "conf:name" or "conf:name, keyid". parse_alias splits this same
			// shape.
			string ret = w_conf_name + ":" + this.name;
			if (!string.IsNullOrEmpty(this.sKeyId) )
			{
				ret += ", ";ret+= this.sKeyId;
			}
			return ret;
		}

        /// <summary>
        /// из строки - псевдонима получить имя сервера и 
        /// имя контекста подписи
        /// </summary>
        /// <param name="alias"></param>
        /// <param name="cont_name">выходное имя с контексте подписи</param>
        /// <param name="conf_name">выходной URl сервера </param>
        public static void parse_alias(string alias, out string cont_name, out string conf_name)
        {
            string cur_ch = "";

            conf_name = "";
            cont_name = "";
            // For "srv:alice, K1" this gives conf_name "srv" and cont_name "alice". Without a ':'
            // conf_name stays "". An empty alias leaves both outputs "".
            for (int i = 0; i < alias.Length; i++)
            {
                char so = alias[i];

                if (so == (char)':')
                {
                    //встретили конец url
                    conf_name = cur_ch.Trim();
                    cur_ch = "";
                    continue;
                }
                // The last character is appended before trimming, so a name that ends the string
                // is not cut short. A name containing ',' is cut at the comma.
                if (so == (char)',' || i == alias.Length - 1)
                {
                    //встретили конец имени пользователя
                    if (i == alias.Length - 1)
                    {
                        cur_ch += so.ToString();
                    }
                    cont_name = cur_ch.Trim();
                    break;
                }
                cur_ch += so.ToString();

            }
        }

		protected void load_from_xml(string xml_str)
		{
			// clear_all resets every field before loading, so attributes missing from the XML do
			// not keep old values.
			this.clear_all();


			XmlDocument doc = new XmlDocument();
			
			StringReader xml_reader = new StringReader(xml_str);
			doc.Load(xml_reader);
			XmlNode xml_contact = doc.GetElementsByTagName("RCSignaContact").Item(0);

			if (xml_contact == null )
				throw new RexBaseException("ошибка загрузки RCSignaContact", true);

		    // A missing or non-numeric id attribute makes Int64.Parse throw.
		    id = Int64.Parse(((XmlElement)xml_contact).GetAttribute("id"));
		    name = ((XmlElement)xml_contact).GetAttribute("name");

			sCert = sql_utils.str_from_b64 (((XmlElement)xml_contact).GetAttribute("sCert"));
			sRegN = sql_utils.str_from_b64 (((XmlElement)xml_contact).GetAttribute("sRegN"));
			sKeyId = sql_utils.str_from_b64 (((XmlElement)xml_contact).GetAttribute("sKeyId"));
			sOwn = sql_utils.str_from_b64 (((XmlElement)xml_contact).GetAttribute("sOwn"));
			sOwnOrg = sql_utils.str_from_b64 (((XmlElement)xml_contact).GetAttribute("sOwnOrg"));

		    // A contact with id 0 or no certificate is rejected.
		    if (id == 0 || sCert == "")
		    {
		        throw new RexBaseException("ошибка загрузки RCSignaContact", true);        
		    }
		}

		protected string pack_to_xml()
		{
			string ret = "";


			// The name is XML-escaped for the attribute, so load_from_xml reads it back as is.
			// The other fields are base64-encoded.
			ret += "<RCSignaContact id=\"" + this.id.ToString() + "\" name=\"" + System.Security.SecurityElement.Escape(this.name) + "\" " +
				"sCert=\"" + sql_utils.str_to_b64(this.sCert) + "\" " +
				"sRegN=\"" + sql_utils.str_to_b64(this.sRegN) + "\" " +
				"sKeyId=\"" + sql_utils.str_to_b64(this.sKeyId) + "\" " +
				"sOwn=\"" + sql_utils.str_to_b64(this.sOwn) + "\" " +
				"sOwnOrg=\"" + sql_utils.str_to_b64(this.sOwnOrg) + "\">";
			 
			ret += "</RCSignaContact>";

			return ret;
		}

        /// <summary>
        /// сохранить в XML объект
        /// </summary>
        /// <param name="doc">доументдля создания тега</param>
        /// <returns>объект xml</returns>
        public XmlElement export_out(XmlDocument doc)
        {
            XmlElement el = null;
            string xml_val = this.pack_to_xml();
            XmlElement root_el = doc.CreateElement(xml_class_name);
            root_el.SetAttribute("id", id.ToString() );
            root_el.SetAttribute("wconf_id", parent_conf_id.ToString() );
            el = doc.CreateElement("name");
            // name and xml_val are base64-encoded so that arbitrary text is safe as element
            // content. The constructor that takes an XmlNode decodes them with SQLb64ToStr.
            el.InnerXml =  sql_utils.SQLStrTob64(this.name, true);
            root_el.AppendChild(el);
            el = doc.CreateElement("xml_val");
            el.InnerXml =  sql_utils.SQLStrTob64(xml_val, true); 
            root_el.AppendChild(el);
            
            return root_el;
        }

        /// <summary>
        /// Инициализировать экземпляр на основе XML объекта, 
        /// полученного для экспорта данных
        /// </summary>
        /// <param name="node_in"></param>
        public RCSignaContact(XmlNode node_in)
        {
            string xml_val = "";
            for (int i = 0; i < node_in.ChildNodes.Count; i++)
            {
                if (node_in.ChildNodes[i].Name == "name")
                {
                    this.name = sql_utils.SQLb64ToStr(node_in.ChildNodes[i].InnerXml) ;
                }
                if (node_in.ChildNodes[i].Name == "xml_val")
                {
                    xml_val = sql_utils.SQLb64ToStr(node_in.ChildNodes[i].InnerXml);
                }
            }
            // load_from_xml overwrites name with the value inside the XML and sets parent_conf_id
            // to -1. The id and wconf_id attributes of the export element are applied after it and
            // win.
            this.load_from_xml(xml_val);
            this.id = Int64.Parse(node_in.Attributes["id"].Value);
            this.parent_conf_id = Int64.Parse(node_in.Attributes["wconf_id"].Value);
        }

		/// <summary>
		/// Создать контекст подписи
		/// </summary>
        /// <param name="_id">id контекста</param>
        /// <param name="_name">имя контекста подписи</param>
		public RCSignaContact(Int32 _id, string _name,
			Int64 _parent_id = -1)
		{
			this.clear_all() ;
			id = _id;
			name = _name;
			
			parent_conf_id = _parent_id;
		}
		
		/// <summary>
		/// копировать данные из другого объекта
		/// </summary>
		/// <param name="parent"></param>
		public void copy_from_parent(RCSignaContact parent)
		{
			id = parent.id;
			name = parent.name;
			parent_conf_id = parent.parent_conf_id;
		}

		/// <summary>
		/// установить id  и id родительского класса
		/// </summary>
		/// <param name="_id"></param>
		/// <param name="_parent_id"></param>
		public void set_id_and_parent_id(Int64 _id, Int64  _parent_id)
		{
			this.id = _id;
			this.parent_conf_id = _parent_id;
			
		}

		/// <summary>
		/// создать объект ListViewItem 
		/// со всмими параметрами контекста подписи
		/// для отображения в виде таблицы в пользовательском интерфейсе
		/// </summary>
		/// <returns>Объект ListViewItem с данными: имя, сертификат, идентификатор ключа</returns>
		public ListViewItem create_list_item()
		{
			string[] cols = new string[4];
			cols[0] = this.name;
			cols[1] = this.sCert;
			cols[2] = this.sKeyId;
			// Columns 2 and 3 both show the key id.
			cols[3] = this.sKeyId;
			ListViewItem ret = new ListViewItem(cols);
			return ret;
		}


        /// <summary>
        /// Имя с контекстом подписи
        /// </summary>
        protected string name = "";
        /// <summary>
        /// временное поле для сохранения контекста из диалога
        /// </summary>
        public string _tmp_from_before_str = "";
	}


    public class RCSignKeysData
    {
        protected string disk_name = "";
        protected string file_name = "";
        protected string b64_key_data = "";
        private bool to_del_folder_after = true;

        public RCSignKeysData()
        {
             
        }
        /// <summary>
        /// to_del_folder_after is not copied. It is reset on every prepare_init call anyway.
        /// </summary>
        public RCSignKeysData(RCSignKeysData _data)
        {
            this.disk_name = _data.disk_name;
            this.file_name = _data.file_name;
            this.b64_key_data = _data.b64_key_data;
        }

        public RCSignKeysData(string xml_str)
        {
            StringReader xml_reader = new StringReader(xml_str);
            XmlDocument doc = new XmlDocument();
            doc.Load(xml_reader);
            XmlNode node = doc.GetElementsByTagName("RCSignKeysData").Item(0);
            if (node == null)
                throw new RexBaseException("ошибка загрузки RCSignKeysData", true);
            XmlElement node_el = null;

            string cur_node_val = "";

            for (int ei = 0; ei < node.ChildNodes.Count; ei++)
            {

                node_el = (XmlElement)node.ChildNodes[ei];

                cur_node_val = "";

                if (node_el.HasChildNodes && node_el.ChildNodes[0].NodeType == XmlNodeType.Text)
                {
                    // Only a leading text child is read. An element that is empty or holds only
                    // CDATA gives "".
                    cur_node_val = node_el.ChildNodes[0].Value.Trim();
                }
                if (node_el.Name == "disk_name")
                    this.disk_name = cur_node_val;
                if (node_el.Name == "file_name")
                    this.file_name = cur_node_val;
                if (node_el.Name == "b64_key_data")
                    this.b64_key_data = cur_node_val;
                
            }

        }

        public string get_xml()
        {
            string xml_root = "";
            xml_root += "<RCSignKeysData>";
            xml_root += " <disk_name>" + xml_utils.str_to_xml(this.disk_name) + "</disk_name>";
            xml_root += " <file_name>" + xml_utils.str_to_xml(this.file_name) + "</file_name>";
            xml_root += " <b64_key_data>" + xml_utils.str_to_xml(this.b64_key_data) + "</b64_key_data>";
            xml_root += "</RCSignKeysData>";
            return xml_root;
        }



        public bool is_active()
        {
            return !string.IsNullOrEmpty(this.b64_key_data);
        }

        public void clear_f_data()
        {
            this.disk_name = "";
            this.file_name = "";
            b64_key_data = "";
        }

        /// <summary>
		/// загрузить данные файла
		/// </summary>
		/// <param name="disk_letter"></param>
		/// <param name="full_file_path"></param>
		/// <param name="err_msg"></param>
		/// <param name="del_key_flag"></param>
		public void set_new_f_data(string disk_letter, string full_file_path, out string err_msg, bool del_key_flag = false )
        {
            err_msg = "";

            try
            {
                // Both checks throw the same message. A one-character string that is not a letter
                // is rejected the same way as a longer one.
                if (disk_letter.Length != 1)
                {
                    throw new Exception("Имя диска должно состоять из одного символа!");
                }
                if (!char.IsLetter(disk_letter.ToUpper()[0]))
                {
					throw new Exception("Имя диска должно состоять из одного символа!");
				}
                // FileInfo.Length throws for a missing file. Like every other failure here, that
                // ends up in err_msg and nothing is thrown to the caller.
                if (new FileInfo(full_file_path).Length <= 0)
                {
					throw new Exception("Файл ключа не должен иметь нулевой размер!");
				}

                // All three fields are set only after the read succeeds, so a failed load leaves
                // the earlier key data in place.
                this.b64_key_data = Convert.ToBase64String(File.ReadAllBytes(full_file_path));
                this.file_name = Path.GetFileName(full_file_path);
                this.disk_name = disk_letter.ToUpper();

                // The source file is deleted only after its bytes are held in b64_key_data.
                if (del_key_flag)
                {
                    File.Delete(full_file_path);
                }

            }
            catch (Exception ex)
            {
                err_msg = "Ошибка: " + ex.Message;
            }
        }
        


        /// <summary>
        /// подготовить для использования по вызову init крипта 
        /// </summary>
        public void prepare_init()
        {
            // This starts as true. If the folder already existed it becomes false, so clear_init
            // removes only a folder that this method created.
            this.to_del_folder_after = true;

            if (disk_name == "" || file_name == "" || b64_key_data == "")
                return;
            string disk_path = disk_name + ":\\vdkeys\\";
            string file_path = disk_path + this.file_name;
			if (Directory.Exists(disk_path))
			{
                to_del_folder_after = false;
			}
			else
			{
				Directory.CreateDirectory(disk_path);
			}
			if (File.Exists(file_path))
			{
				// An existing file with the same name is replaced by the stored key.
				File.Delete(file_path);
			}
			File.WriteAllBytes(file_path, Convert.FromBase64String(b64_key_data) );
        }

        /// <summary>
        /// выполнить если потребуется 
        /// для очистки после использования
        /// по после вызова init кирпта
        /// </summary>
        public void clear_init()
        {
			if (disk_name == "" || file_name == "" || b64_key_data == "")
				return;
			string disk_path = disk_name + ":\\vdkeys\\";
			string file_path = disk_path + this.file_name;
			if (File.Exists(file_path)) 
			{
				File.Delete(file_path);
            }
            if (to_del_folder_after)
            {
                // The delete is recursive, so any other files placed in a folder this object
                // created are removed with it.
                Directory.Delete(disk_path, true);
            }

		}
	    public string get_text_info()
	    {
	        if (!is_active())
	        {
	            return "<НЕ ИСПОЛЬЗУЕТСЯ>";
	        }
	        return "Загружен файл ключа: " + this.disk_name + ":\\vdkeys\\" + this.file_name;
	    }
	}

    

}
