using System;
using System.IO;
using System.Net.Mail;
using System.Xml;

namespace ixvobex
{
	/// <summary>
	/// настройки отправки запросов в ПФР ФЛ 2207у
	/// </summary>
	public class RCSfr2207Config
	{
        /// <summary>
        /// имя класса  XML данных
        /// </summary>
        public const string xml_class_name = "RCSfr2207Config";


        /// <summary>
        /// Fields without XML-specific notes are still round-tripped by get_xml and the string
        /// constructor.
        /// </summary>
        public bool enable_sov_sys_integration = true;
        
        /// <summary>
		/// В заголовке сообщения, внутри элемента //GISGMPSManagementAdvice/MessageMetadata/ИдПодп, 
        /// необходимо указать значение «SMEV3_SFR_F_IN» (в случае отправки запроса) 
        /// или «SMEV3_SFR_F_OU» (в случае отправки ответа)
		/// </summary>
        public string bp_id = "SMEV3_SFR_F_IN";
        /// <summary>
        /// В заголовке сообщения, внутри элемента //GISGMPSManagementAdvice/MessageMetadata/БизнесПроцесс
        /// </summary>
        public string bpa = "SFR_FL";

        /**
         * В заголовке сообщения, внутри элемента //GISGMPSManagementAdvice/MessageMetadata/Сертификация, должен содержаться перечень значений в соответствии с таблицей.
         * Поле VersionCIT следует заполнять только в случае, если получатель указывает в описании сервиса или при его вызове цифровое значение определенной версии CIT (фактическое действие объекта правового регулирования). В случае, когда версия CIT не указана, необходимо указать значение «1.0».
         * */
        public string cit_version = "1.0";
        /**
         * В заголовке сообщения, внутри элемента //GISGMPSManagementAdvice/MessageMetadata/Err, 
         * следует указывать значение false (при отсутствии ошибок)
		*/
        public string err = "";
        /// <summary>
        /// В заголовке сообщения, внутри элемента //GISGMPSManagementAdvice/MessageMetadata/Формат, необходимо указать значение «XML».	
        /// </summary>
        public string format = "XML";
        /// <summary>
        /// Не используется
        /// </summary>
        public string interface_ret = "";
        /// <summary>
		/// В заголовке сообщения, внутрии элемента //GISGMPSManagementAdvice/MessageMetadata/ ИдентификаторКлиента указывается идентификатор, полученный при регистрации в СМЭВ, если в качестве отправителя выступает поставщик в информационной системе (т.е. удаленный (внешний) клиент – потребитель услуг). В случае, когда информационное сообщение формируется из информационной системы Фонда (т.е. удаленный клиент – поставщик услуг), следует указать значение «0».	
        /// </summary>
        public string main_id = "";
        /// <summary>
		/// В заголовке сообщения, внутри элемента //GISGMPSManagementAdvice/MessageMetadata/Синхронность, 
		/// необходимо указать значение «Y» (https=true), если используется синхронное взаимодействие. 
		/// При использовании асинхронного взаимодействия необходимо указать значение «N» (https=false).
		/// </summary>
        public string sync = "N";
        /// <summary>
		/// В заголовке сообщения, внутри элемента //GISGMPSManagementAdvice/MessageMetadata/ИдСистемы необходимо указать уникальный код 
		/// отправителя данных в СМЭВ (в случае отправки запроса) или получателя данных в СМЭВ (в случае отправки ответа)
		/// </summary>
        public string sys_id = "SMEV3_SFR_F";
        /// <summary>
		/// В заголовке сообщения, внутри элемента //GISGMPSManagementAdvice/MessageMetadata/ПолучательСообщения 
		/// необходимо указать идентификатор (id) системы получателя данных из справочника логических систем СМЭВ.
		/// </summary>
        public string tar_id = "IBSO_DISTR";
        /// <summary>
        /// В заголовке сообщения, внутри элемента //GISGMPSManagementAdvice/MessageMetadata/ВерсияФорматаСообщения 
		/// необходимо заполнить значение «002».
		/// </summary>
        public string version = "002";
        /**
         * В заголовке сообщения, внутри элемента //GISGMPSManagementAdvice/MessageMetadata/МетаданныеСообщения, должен храниться уникальный тэг служебного файла «slc». В нем содержатся метаданные сообщения:

         * Поля «origin:name», «origin:version», «Service_Name», «Message_Type», «Version_XML», «Requirement_ID» доступны из карточки услуги на ВЕБ-портале СМЭВ по коду услуги.
         * */

        /// <summary>
        /// В заголовке сообщения, внутри элемента //GISGMPSManagementAdvice/MessageMetadata/МетаданныеСообщения, 
        /// должен храниться уникальный тэг служебного файла «slc». В нем содержатся метаданные сообщения: origin:name
        /// </summary>
        public string slc = "iis.ecp.ru_fl-banking-operations-info_1.0.0_Request";
        public string mnm = "RCSfr2207";
        public string ns = "urn://iis.ecp.ru/fl-banking-operations-info/1.0.1";
        public bool use_req_ansi_encoding_instead_utf8 = true;
        public bool assume_response_encoding_as_1251 = true;
        public bool extract_req_in_clear_emul_format = true;
        public bool generate_response_att_uniq_names = true;

		public RCSfr2207Config()
		{ 
		}

		/// <summary>
		/// Создание класса на основе строки xml, описывающего класс
		/// </summary>
		/// <param name="_xml_str">строка xml с полями класса</param>
		public RCSfr2207Config(string _xml_str)
		{
			XmlDocument doc = new XmlDocument();
			StringReader xml_reader = new StringReader(_xml_str);
			doc.Load(xml_reader);
			// Only the first matching element is used. If there is none, every field keeps its
			// default.
			XmlNode node = doc.GetElementsByTagName( xml_class_name).Item(0);
			if (node == null)
				return;
			XmlElement node_el = null;

			for (int ei = 0; ei < node.ChildNodes.Count; ei++)
			{

				// Every child must be an element, or this cast throws.
				node_el = (XmlElement)node.ChildNodes[ei];

				if (node_el.Name == "bp_id")
					bp_id = node_el.InnerText.Trim();
				if (node_el.Name == "bpa")
					bpa = node_el.InnerText.Trim();
				if (node_el.Name == "cit_version")
					cit_version = node_el.InnerText.Trim();
				if (node_el.Name == "err")
					err = node_el.InnerText.Trim();
				if (node_el.Name == "format")
					format = node_el.InnerText.Trim();
				if (node_el.Name == "interface_ret")
					interface_ret = node_el.InnerText.Trim();

                // bool.Parse accepts only "True" or "False", ignoring case. get_xml writes
                // bool.ToString(), which produces exactly those.
                if (node_el.Name == "use_req_ansi_encoding_instead_utf8")
                    use_req_ansi_encoding_instead_utf8 = bool.Parse(node_el.InnerText.Trim());

                if (node_el.Name == "assume_response_encoding_as_1251")
                    assume_response_encoding_as_1251 = bool.Parse(node_el.InnerText.Trim());

                if (node_el.Name == "extract_req_in_clear_emul_format")
                    extract_req_in_clear_emul_format = bool.Parse(node_el.InnerText.Trim());

                if (node_el.Name == "generate_response_att_uniq_names")
                    generate_response_att_uniq_names = bool.Parse(node_el.InnerText.Trim());

                if (node_el.Name == "main_id")
                    main_id = node_el.InnerText.Trim();
				if (node_el.Name == "sync")
					sync = node_el.InnerText.Trim();
				if (node_el.Name == "sys_id")
					sys_id = node_el.InnerText.Trim();
				if (node_el.Name == "tar_id")
					tar_id = node_el.InnerText.Trim();
				if (node_el.Name == "version")
					version = node_el.InnerText.Trim();
				if (node_el.Name == "slc")
					slc = node_el.InnerText.Trim();
				if (node_el.Name == "mnm")
					mnm = node_el.InnerText.Trim();
                if (node_el.Name == "ns")
                    ns = node_el.InnerText.Trim();
                // Elements missing from the input leave their defaults, so XML saved before a
                // field existed still loads.
                if (node_el.Name == "enable_sov_sys_integration")
                    enable_sov_sys_integration = bool.Parse(node_el.InnerText.Trim());

				
			}
		}


		public XmlNode get_xml_elem(XmlDocument related_doc)
		{
			XmlDocument helper_doc = new XmlDocument();			
			StringReader xml_reader = new StringReader(this.get_xml());
			helper_doc.Load(xml_reader);
			// The element is imported into related_doc so it can be appended there.
			return related_doc.ImportNode(helper_doc.DocumentElement, true);
		}
		/// <summary>
		/// Получить строку xml класса
		/// Сохранение полей класса в строку xml
		/// </summary> 
		public string get_xml()
		{
			string xml_root = "";
			// Every field read by the string constructor is written here. A new field has to be
			// added both here and there to survive a save and load.
			xml_root += "<" + RCSfr2207Config.xml_class_name + ">\r\n " + xml_utils.form_child_elem_value("bp_id", bp_id) +
                xml_utils.form_child_elem_value("bpa", bpa) + 
                xml_utils.form_child_elem_value("cit_version", cit_version)	+ 
				xml_utils.form_child_elem_value("err", err) +
				xml_utils.form_child_elem_value("format", format) +
				xml_utils.form_child_elem_value("interface_ret", interface_ret)	+ 
				xml_utils.form_child_elem_value("main_id", main_id) + 
				xml_utils.form_child_elem_value("sync", sync) + 
				xml_utils.form_child_elem_value("sys_id", sys_id)
				+ xml_utils.form_child_elem_value("tar_id", tar_id) 
				+ xml_utils.form_child_elem_value("version", version) 
				+ xml_utils.form_child_elem_value("slc", slc) 
				+ xml_utils.form_child_elem_value("mnm", mnm) 
				+ xml_utils.form_child_elem_value("ns", ns) 
                + xml_utils.form_child_elem_value("use_req_ansi_encoding_instead_utf8", use_req_ansi_encoding_instead_utf8.ToString())
                + xml_utils.form_child_elem_value("assume_response_encoding_as_1251", assume_response_encoding_as_1251.ToString())
                + xml_utils.form_child_elem_value("enable_sov_sys_integration", enable_sov_sys_integration.ToString())
                + xml_utils.form_child_elem_value("generate_response_att_uniq_names", generate_response_att_uniq_names.ToString())
                + xml_utils.form_child_elem_value("extract_req_in_clear_emul_format", extract_req_in_clear_emul_format.ToString())
				+ "</" + RCSfr2207Config.xml_class_name + ">\r\n";
			return xml_root;
		}
	}


	 
}
