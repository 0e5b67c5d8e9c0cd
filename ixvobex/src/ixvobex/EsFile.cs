using System;
using System.IO;
using System.Xml;

namespace ixvobex
{
    /// <summary>
    /// Информация о файле передаваемом незашифрованном обмене с ЦЭП.
    /// </summary>
    public class EsFile
    {
        /// <summary>
        /// Files larger than this raise an exception in Create instead of being sent whole in one
        /// container.
        /// </summary>
        private const long MaxPartFileSize = 3000000000; // 3 Гб с небольшим запасом. 

        /// <summary>
        /// Абсолютный путь к файлу.
        /// </summary>
        public string FileName { get; set; }

        /// <summary>
        /// Размер файла
        /// </summary>
        public long Size { get; private set; }

        /// <summary>
        /// Номер части по порядку [NN] _Z00 TKKK M VVVVVVVVVVVVVVVVVVVVVV.SST
        /// </summary>
        public int PartNum { get; set; }

        /// <summary>
        /// Тэг в xml файле
        /// </summary>
        public string CodeEs { get; private set; }

        /// <summary>
        /// Код вида организации составителя
        /// </summary>
        public string VidOrg { get; private set; }

        /// <summary>
        /// Код типа организации составителя
        /// </summary>
        public string CodeOrg { get; private set; }

        /// <summary>
        /// Уникальный идентификатор отчетности 
        /// </summary>
        public string OesGuid { get; private set; }

        /// <summary>
        /// Идентификатор транспортного контейнера.
        /// </summary>
        public string TkGuid { get; private set; }

        /// <summary>
        /// Код формы по справочнику ОКУД
        /// </summary>
        public string FormCode { get; private set; }

        /// <summary>
        /// Конструктор.
        /// </summary>
        public EsFile()
        {
            // Every instance, including those built by Create, receives a new container guid, so
            // two objects never share one.
            TkGuid = Guid.NewGuid().ToString();
        }

        /// <summary>
        /// Создать объект из xml-файла.
        /// </summary>
        /// <param name="fileName">Абсолютный путь к файлу.</param>
        public static EsFile Create(string fileName)
        {
            if (!File.Exists(fileName))
            {
                throw new FileNotFoundException("Файл не найден", fileName);
            }

            var fileInfo = new FileInfo(fileName);
            // The limit is checked before the XML is opened, so oversized files are never parsed.
            if (fileInfo.Length > MaxPartFileSize)
            {
                throw new Exception("Размер файла " + fileName + " не позволяет передать его целиком в составе ТК.");
            }

            string codeEs = string.Empty;
            string vidOrg = string.Empty;
            string codeOrg = string.Empty;
            string formCode = string.Empty;
            string codeOesGuid = string.Empty;
            bool ok = false; //флаг, информация о организации особителя найдена

            using (XmlReader reader = XmlReader.Create(fileName))
            {
                // Tag name, form code and report guid come only from the root element; missing
                // attributes become empty strings.
                if (reader.MoveToContent() == XmlNodeType.Element)
                {
                    codeEs = reader.Name;
                    formCode = reader.GetAttribute("КодФормы") ?? string.Empty;
                    codeOesGuid = reader.GetAttribute("УникИдОЭС") ?? string.Empty;
                }

                // The scan ends at the first "Составитель" element, and later ones are ignored.
                while (reader.Read())
                {
                    if (reader.MoveToContent() == XmlNodeType.Element && reader.Name == "Составитель")
                    {
                        // These attributes stay null when absent, unlike the root attributes,
                        // which default to empty.
                        vidOrg = reader.GetAttribute("ВидОрг");
                        codeOrg = reader.GetAttribute("КодОрг");
                        ok = true;
                        break;
                    }
                }
            }

            // A file without "Составитель" is rejected even when its root element was read.
            if (!ok)
            {
                throw new SystemException("В файле " + fileName + " не найден тэг \"Составитель\"");
            }

            return new EsFile()
            {
                FileName = fileName,
                Size = fileInfo.Length,
                CodeEs = codeEs,
                VidOrg = vidOrg,
                CodeOrg = codeOrg,
                FormCode = formCode,
                OesGuid = codeOesGuid,
            };
        }

    }
}
