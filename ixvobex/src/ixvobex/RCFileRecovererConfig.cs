using System;
using System.IO;
using System.Xml;

namespace ixvobex
{
	/// <summary>
	/// Класс, хранящий текущую конфигурацию для восстановления файлов после ошибки
	/// </summary>
	public class RCFileRecovererConfig
	{
		protected void init_default_recovery_dir()
		{
			// A single-instance program keeps its backups next to the executable; other program
			// types use the application data folder.
			if (TrGlobal.app_type == RCollProgType.RC_TYPE_SINGLE)
			{
				recovery_dir = TrGlobal.StrExeDir + "\\file_backup";
			}
			else
			{
				recovery_dir = TrGlobal.ProgDataAppDir + "\\file_backup";
			}
		}

		/// <summary>
		/// Каталог для резервных файлов
		/// </summary>
		public string recovery_dir = "";

		/// <summary>
		/// Конструктор
		/// </summary>
		public RCFileRecovererConfig()
		{
			init_default_recovery_dir();
		}

		/// <summary>
		/// Конструктор на основе объекта
		/// </summary>
		public RCFileRecovererConfig(RCFileRecovererConfig _other)
		{
			// The copy skips the default initialisation and takes the other object's folder
			// exactly as it is.
			recovery_dir = _other.recovery_dir;
		}

		/// <summary>
		/// Конструктор на основе XML-представления
		/// </summary>
		public RCFileRecovererConfig(string _xml_str)
		{
			// The default folder stays in effect when the XML has no RCFileRecovererConfig element
			// or the recovery_dir value is empty.
			init_default_recovery_dir();

			XmlDocument doc = new XmlDocument();

			using (StringReader sr = new StringReader(_xml_str))
			{
				doc.Load(sr);
			}

			var z = doc.GetElementsByTagName("RCFileRecovererConfig");
			if (z[0] == null)
			{
				return;
			}

			XmlElement xe = null;
			
			for (int i = 0; i < z[0].ChildNodes.Count; i++)
			{
				// Every child node is cast to XmlElement, so comment or text nodes inside the
				// element make this cast throw.
				xe = (XmlElement)z[0].ChildNodes[i];

				if (xe.Name.Trim() == "recovery_dir")
				{
					if (xe.InnerText != "")
					{
						recovery_dir = xe.InnerText;
					}
				}
			}
		}

		/// <summary>
		/// Получить xml-сериализованное представление
		/// </summary>
		/// <returns></returns>
		public string get_xml()
		{
			string res = "";

			// recovery_dir is escaped, so a path containing XML special
			// characters gives output that can be loaded back.
			res = 
			"<RCFileRecovererConfig>" + "\r\n" + 
			"<recovery_dir>" + System.Security.SecurityElement.Escape(recovery_dir) + "</recovery_dir>" + "\r\n" +
			"</RCFileRecovererConfig>";

			return res;
		}
	}
}
