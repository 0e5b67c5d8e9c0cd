/*
 * Holds the name of the license holder and an encoded key, read from and written to a small XML
 * document with licensed_to and key children under an RCAuthConfig root.
 */
using System.IO;
using System.Xml;

namespace ixvobex
{
	class RCAuthConfig
	{
		public string LicensedTo = "";
		public string EncodedKey = "";

		public RCAuthConfig()
		{

		}

		// для кеширования последнего файла с ключом
		public string get_hash()
		{
			// Concatenates the decimal hash codes of both strings. The value is meant for
			// comparison within one running process, because string hash codes are not guaranteed
			// stable across runs.
			return LicensedTo.GetHashCode().ToString() + EncodedKey.GetHashCode().ToString();
		}

		public RCAuthConfig(string _xml)
		{
			XmlDocument doc = new XmlDocument();
			StringReader read1 = new StringReader(_xml);
			doc.Load(read1);

			XmlNode node_in = doc.GetElementsByTagName("RCAuthConfig")[0];
			// Without an RCAuthConfig element both fields keep their empty defaults.
			if (node_in == null) return;
			for (int i = 0; i < node_in.ChildNodes.Count; i++)
			{
				XmlElement w_el = (XmlElement)node_in.ChildNodes[i];
				if (w_el.Name == "licensed_to") LicensedTo = w_el.InnerText;
				if (w_el.Name == "key") EncodedKey = w_el.InnerText;
			}
		}

		/// <summary>
		/// Values are escaped by xml_utils.str_to_xml, so the output can be parsed again by the XML
		/// constructor.
		/// </summary>
		public string get_xml()
		{
			string ret_val = "<RCAuthConfig>";
			ret_val += "\r\n<licensed_to>";
			ret_val += xml_utils.str_to_xml(LicensedTo);
			ret_val += "</licensed_to>";

			ret_val += "\r\n<key>";
			ret_val += xml_utils.str_to_xml(EncodedKey);
			ret_val += "</key>";

			ret_val += "\r\n</RCAuthConfig>";
			return ret_val;
		}
	}

}
