using System;
using System.Xml.Serialization;

namespace RcTranCore
{
    /// <summary>
    /// Файл сообщения или квитанции Portal5 и его состояние в БД (tr_msg_*_files, tr_receipt_files)
    /// </summary>
    public class Files : DbObject
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public bool Encrypted { get; set; }
        /// <summary>
        /// Имя файла, подписью для которого является данный файл
        /// </summary>
        public string SignedFile { get; set; }
        public int Size { get; set; }

        /// <summary>
        /// Полный путь к файлу на диске
        /// </summary>
        [XmlIgnore] public string NameFull;
        [XmlIgnore] public bool HasData;
        [XmlIgnore] public bool IsLocal;
        [XmlIgnore] public int? Crc;

        /// <summary>
        /// Идентификатор файла, подписью для которого является данный файл, или null
        /// </summary>
        public string GetSignedGuid(Files[] files)
        {
            if (string.IsNullOrEmpty(SignedFile) || files == null)
                return null;
            return Array.Find(files, f => SignedFile.Equals(f.Name, StringComparison.OrdinalIgnoreCase))?.Id;
        }
    }
}
