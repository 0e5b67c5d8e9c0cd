/*
 * Holds a user-defined message filter made of a direction code, a task and a status, checks it,
 * and turns it into a MessageFilter. GetMessageFilter does no checking of its own, so its input is
 * only vetted if IsValid has run first.
 */
using System;
using System.Xml.Serialization;

namespace RcTranCore
{
    public class CheckupFilter : XmlSerializible<CheckupFilter>
    {
        /// <summary>
        /// Id, Name and IsActive are left out of the XML form; only IoType, Zadacha and Status are
        /// serialized.
        /// </summary>
        [XmlIgnore] public int Id;
        [XmlIgnore] public string Name;
        [XmlIgnore] public bool IsActive = true;

        public int IoType = 0;
        public string Zadacha = null;
        public string Status = null;

        /// <summary>
        /// Checks run in order and the first failing one throws; the RctException is caught and
        /// copied into result, so the caller gets false plus the message rather than an exception.
        /// </summary>
        public bool IsValid(out RctResult result)
        {
            result = new RctResult();
            try
            {
                if (!IoTypeUtil.IsValid(IoType)) throw new RctException(ErrorCode.User,
                    "Неверный тип сообщений (0 - входящие, 1 - исходящие, 2 - все)" );
                if (!string.IsNullOrWhiteSpace(Zadacha) && !Zadacha.StartsWith("Zadacha_")) throw
                                new RctException(ErrorCode.User, "Неверный формат задачи (Zadacha_номер)");
                if (!string.IsNullOrWhiteSpace(Status))
                {
                    var s = new MessageStatusUtil(Status);
                    if (MessageStatus.unknown.Equals(s.getStatusKey())) throw new RctException(ErrorCode.User,
                        "Неверный формат статуса (sent, delivered, error, processing, registered, rejected, certificate_expected, new, read, replied, success)");
                }
                return true;
            }
            catch (RctException re)
            {
                result.Set(re);
            }

            return false;
        }

        public MessageFilter GetMessageFilter()
        {
            var filter = new MessageFilter
            {
                Type = IoTypeUtil.GetMessageType(IoType)
            };
            // A null or whitespace-only task or status leaves that filter field unset, so it does
            // not narrow the query.
            if (!string.IsNullOrWhiteSpace(Zadacha)) filter.Task = Zadacha.Trim();
            if (!string.IsNullOrWhiteSpace(Status)) filter.Status = new MessageStatusUtil(Status).getStatusKey();
            return filter;
        }
    }
}
