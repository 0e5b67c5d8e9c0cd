using System;
using System.Linq;
using System.Xml.Serialization;

namespace RcTranCore
{
    /// <summary>
    /// Сообщение Portal5 и его состояние в БД (tr_msg_in / tr_msg_out, поле source - XML этого объекта)
    /// </summary>
    public class Message : XmlSerializible<Message>
    {
        [XmlIgnore] public long DbId = -1;

        public bool IsNew
        {
            get { return DbId == -1; }
        }

        public string Id { get; set; }
        public string CorrelationId { get; set; }
        /// <summary>
        /// Тип сообщения: inbox / outbox
        /// </summary>
        public string Type { get; set; }
        public string Title { get; set; }
        public string Text { get; set; }
        public DateTime CreationDate { get; set; }
        public DateTime? UpdatedDate { get; set; }
        public string Status { get; set; }
        public string TaskName { get; set; }
        public string RegNumber { get; set; }
        public Files[] Files { get; set; } = new Files[0];
        public Receipt[] Receipts { get; set; } = new Receipt[0];

        /// <summary>
        /// Локальный идентификатор исходящего сообщения (Message2Send.LocalGuid)
        /// </summary>
        public string LocalGuid;
        /// <summary>
        /// Правило, сработавшее при обработке сообщения
        /// </summary>
        public long? RuleId;
        /// <summary>
        /// Задание, по которому получено / отправлено сообщение
        /// </summary>
        public long? RequestId;
        /// <summary>
        /// Запрашивать ли квитанции по сообщению
        /// </summary>
        public bool CheckReceipt = true;

        /// <summary>
        /// Количество файлов сообщения, найденных в БД
        /// </summary>
        [XmlIgnore] public int FilesLoaded;

        public bool IsInbox
        {
            get { return !MessageType.outbox.ToString().Equals(Type, StringComparison.OrdinalIgnoreCase); }
        }

        public string TaskIdStr
        {
            get { return $"{TaskName} {Id}"; }
        }

        /// <summary>
        /// Последняя по времени статуса квитанция или null
        /// </summary>
        public Receipt GetLastReceipt()
        {
            return Receipts.OrderBy(r => r.StatusTime).LastOrDefault();
        }
    }
}
