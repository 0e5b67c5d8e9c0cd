using System;
using System.Xml.Serialization;

namespace RcTranCore
{
    /// <summary>
    /// Квитанция сообщения Portal5 (tr_receipts)
    /// </summary>
    public class Receipt : DbObject
    {
        public string Id { get; set; }
        public DateTime ReceiveTime { get; set; }
        public DateTime StatusTime { get; set; }
        public string Status { get; set; }
        public string Message { get; set; }
        public Files[] Files { get; set; } = new Files[0];

        /// <summary>
        /// Количество файлов квитанции, уже сохраненных локально
        /// </summary>
        [XmlIgnore] public int FilesLoaded;
    }
}
