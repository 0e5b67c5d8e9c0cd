using System;
using System.IO;
using System.Xml;

namespace ixvobex
{
    internal class RCFileAnalyzer
    {
        // Пытается определить отчётную дату сообщения - создания его для дальнейшей пометки на удаление 
        // Файлы, находящиеся в папках, отличных от PortalIn и PortalOut

        // Если Exception - пробрасываем наверх

        // Алгоритм чтения самый древний - построчный до создания тегов, как в файле отчётов...

        public static void check_file_otch_date(string full_f_path, out DateTime dt)
        {
            dt = DateTime.MinValue;

            FileStream fi = File.OpenRead(full_f_path);
            StreamReader fi_reader = new StreamReader(fi);
            // Чтобы не было переполнения...
            bool xml_file_tag_was_found = false;

            while (!xml_file_tag_was_found)
            {

                string st = fi_reader.ReadLine();

                if (st == null)
                    break;

                st = st.Trim();
                if (st == "")
                    continue;

                if (st.IndexOf("<?xml version") != 0)
                    break;

                xml_file_tag_was_found = true;
            }

            // Only the FileStream is closed. The reader is not used after this.
            fi.Close();

            if (xml_file_tag_was_found)
            {
                try
                {
                    XmlDocument xml_doc = new XmlDocument();
                    // A null resolver stops the load from fetching any external DTD or entity.
                    xml_doc.XmlResolver = null;
                    xml_doc.Load(full_f_path);

                    // A missing attribute throws here. The exception is swallowed below, leaving
                    // dt at MinValue.
                    string otch_date = xml_doc.DocumentElement.Attributes["ОтчДата"].Value;

                    dt = base_utils.otch_str_date_to_date(otch_date);
                }
                catch (SystemException)
                {
                }
                catch (Exception)
                {
                }
            }

            if(dt == DateTime.MinValue)
            {
                string fi_name = Path.GetFileName(full_f_path);

                new REvent(ELogLevel.UA_LOG_WARN, ELogType.UA_LOGT_SYSTEM, "Ошибка чтения параметра 'Отчётная дата'! в файле " + fi_name,
                    "Ошибка чтения параметра 'Отчётная дата'! в файле " + full_f_path).log();
            }
        }

    }
}
