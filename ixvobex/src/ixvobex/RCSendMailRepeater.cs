using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Mail;
using System.Xml;

namespace ixvobex
{
	/// <summary>
	/// настройки повтора отправки почты
	/// </summary>
	public class RCSendMailRepeaterConfig
	{
		/// <summary>
		/// максимальное количество попыток отправки писем из очереди отправки
		/// (количество попыток отправки будет на единицу больше)
		/// </summary>
		public Int32 max_send_try = 5;
		/// <summary>
		/// период повторной отправки
		/// </summary>
		protected Int32 send_period_min = 15;

		/// <summary>
		/// Parameterless constructor keeps the field defaults: 5 for max_send_try and 15 minutes
		/// for send_period_min.
		/// </summary>
		public RCSendMailRepeaterConfig()
		{ 
		}

		public RCSendMailRepeaterConfig(RCSendMailRepeaterConfig other)
		{
			send_period_min = other.send_period_min;
			max_send_try = other.max_send_try;
		}

		/// <summary>
		/// Создание класса на основе строки xml, описывающего класс
		/// </summary>
		/// <param name="_xml_str">строка xml с полями класса</param>
		public RCSendMailRepeaterConfig(string _xml_str)
		{
			XmlDocument doc = new XmlDocument();
			StringReader xml_reader = new StringReader(_xml_str);
			doc.Load(xml_reader);
			// Only the first element with this tag name is read. If there is none, the object
			// keeps its defaults instead of failing.
			XmlNode node = doc.GetElementsByTagName( xml_class_name).Item(0);
			if (node == null)
				return;
			XmlElement node_el = null;

			for (int ei = 0; ei < node.ChildNodes.Count; ei++)
			{

				// Every child must be an element. A comment or text node between the elements
				// makes this cast throw InvalidCastException.
				node_el = (XmlElement)node.ChildNodes[ei];

				// Values go through int.Parse, so an empty or non-numeric value throws a
				// FormatException. Unknown element names are ignored.
				if (node_el.Name == "max_send_try")
					max_send_try = int.Parse(node_el.InnerText.Trim());

				if (node_el.Name == "send_period_min")
					send_period_min = int.Parse(node_el.InnerText.Trim());
				
				
			}
		}


		public XmlNode get_xml_elem(XmlDocument related_doc)
		{
			XmlDocument helper_doc = new XmlDocument();			
			StringReader xml_reader = new StringReader(this.get_xml());
			helper_doc.Load(xml_reader);
			// ImportNode copies the parsed element into related_doc so the caller can append it
			// there. A node owned by helper_doc could not be appended to another document.
			return related_doc.ImportNode(helper_doc.DocumentElement, true);
		}
		/// <summary>
		/// Получить строку xml класса
		/// Сохранение полей класса в строку xml
		/// </summary> 
		public string get_xml()
		{
			string xml_root = "";
			// The output is built by hand with the same tag names the string constructor reads, so
			// get_xml and that constructor round-trip.
			xml_root += "<" + xml_class_name + ">\r\n ";
			xml_root += "\r\n" + "<max_send_try>"+max_send_try.ToString() + "</max_send_try>";
			xml_root += "\r\n" + "<send_period_min>"+send_period_min.ToString() + "</send_period_min>";
			xml_root += "</" + xml_class_name + ">\r\n";
			return xml_root;
		}
		/// <summary>
		/// получить период отправки в минутах между попытками отправки
		/// </summary>
		/// <returns></returns>
		public Int32 get_send_period_min()
		{
			return send_period_min;
		}
		/// <summary>
		/// имя класса  XML данных
		/// </summary>
		public const string xml_class_name = "RCSendMailRepeaterConfig";
	}

	
	/// <summary>
	/// очередь на отправку, в памяти
	/// </summary>
	public class RCSendMailQueue
	{

		/// <summary>
		/// Создать RCSendMailQueue
		/// </summary>
		public RCSendMailQueue()
		{ 
		}
		/// <summary>
		/// список сообщений с настройками их отправки
		/// </summary>
		protected List<RCSendMail> messages_queue = new List<RCSendMail>();
		/// <summary>
		/// настройки массового повтора
		/// </summary>
		protected RCSendMailRepeaterConfig rep_config = new RCSendMailRepeaterConfig();

		/// <summary>
		/// The lock object is static, so every queue instance shares one lock.
		/// </summary>
		protected static RLocker locker = new RLocker("SendQueue");
		/// <summary>
		/// Добавить письмо в очередь
		/// </summary>
		/// <param name="msg">сообщение для добавления</param>
		public void add_message(RCSendMail msg)
		{
			if (msg == null)
				return;
			// The retry budget comes from this queue's config and overwrites whatever the message
			// already carried. With the default of 5, set_send_fail can be called several times
			// before the message is dropped.
			msg.set_remain_send_count(this.rep_config.max_send_try);
			lock (locker)
			{
				this.messages_queue.Add(msg);
			} 

			
		}
		/// <summary>
		/// извлечь письма для отправки, время отправки которых уже наступило
		/// </summary>
		/// <param name="max_count">максимальное количество писем в выборке</param>
		/// <returns>копии писем для отправки</returns>
		public List<RCSendMail> pop_messages(int max_count = 20)
		{
            List<RCSendMail> ret = new List<RCSendMail>();
			lock (locker)
			{
				for (int mi = 0; mi < this.messages_queue.Count; mi++)
				{
					// A message is due once its time stamp plus the period has passed. For
					// example, a stamp of 10:00 with the default 15 minutes is due after 10:15.
					if (this.messages_queue[mi].get_t_stamp.AddMinutes(this.rep_config.get_send_period_min()) < DateTime.Now)
					{
						// The caller gets copies and the originals stay queued. A message is
						// removed only through set_send_success or set_send_fail, by guid.
						ret.Add(new RCSendMail(this.messages_queue[mi]));
					}
					// The limit is checked after the possible add, so at most max_count copies
					// come back. A max_count of 0 still returns one due message.
					if (ret.Count >= max_count)
						break;
				}
	        
			}
			return ret;
		}

		/// <summary>
		/// вызывается при успешной отправке письма
		/// </summary>
		/// <param name="msg_guid"></param>
		public void set_send_success(string msg_guid)
		{
			lock (locker)
			{
				for (int mi = 0; mi < this.messages_queue.Count; mi++)
				{
					if (this.messages_queue[mi].get_guid == msg_guid)
					{
						// Returning right after RemoveAt means only the first entry with this guid
						// is removed. The index is not reused after the list shifts.
						this.messages_queue.RemoveAt(mi);
						return;
					}
				}
			}
		}
		/// <summary>
		/// вызывается при неудачной отправке письма 
		/// уменьшает счетчик отправок на единицу
		/// и при исчерпании удаляет запись об отправке из очереди
		///  в таком случае отпрака больше не должна быть осчуществлена
		/// </summary>
		/// <param name="msg_guid">guid отправки, для которой была сделана попытка</param>
		public void set_send_fail(string msg_guid)
		{
			lock (locker)
			{
				for (int mi = 0; mi < this.messages_queue.Count; mi++)
				{
					if (this.messages_queue[mi].get_guid == msg_guid)
					{
						// The entry is removed only when decrease_send_count reports the budget
						// used up. Otherwise it stays and is picked up again on a later
						// pop_messages.
						if (this.messages_queue[mi].decrease_send_count())
						{
							this.messages_queue.RemoveAt(mi);
						}
						return;
					}
				}
			}
		}
	}


}
