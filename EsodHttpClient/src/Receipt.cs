using System;

namespace EsodHttpClient
{
    /// <summary>
    /// Receipt attached to a message, deserialized from the message JSON.
    /// </summary>
    public class Receipt
    {
        /// <summary>
        /// Unique identifier
        /// </summary>
        public string Id { get; set; }

        /// <summary>
        /// Message delivery time to the receiver’s server. In UTC.
        /// </summary>
        public DateTime ReceiveTime { get; set; }

        /// <summary>
        /// Status change time.
        /// </summary>
        public DateTime StatusTime { get; set; }
        
        /// <summary>
        /// Message status
        /// Creating - message is creating now. It is possible to add/delete attachments.
        /// Sent - message is sent to ESOD
        /// Delivered - message is delivered to interaction partner’s mailbox
        /// Error - technical error occurred during delivery process. 
        /// Message will be tried to send again according to ESOD system configuration.
        /// Processing - message is received by responder and accepted for processing
        /// Registered - message is loaded and registered in the receiving side information system
        /// Rejected - message data is inconsistent or format is invalid. 
        /// No receipt is sent by responder.
        /// CertificateExpected - an electronic message with an electronic document was not 
        /// signed by initiator and responder cannot process it. 
        /// Initiator must sign the message and resend it.
        /// New - initiator send business message and it is new for responder
        /// Read - responder read business message
        /// Replied - responder sent reply to the business message
        /// Success - all outgoing receipts  for message are successfully delivered
        /// </summary>
        public string Status { get; set; }

        /// <summary>
        /// User comment on the status change action. Length is up to 4000 symbols
        /// </summary>
        public string Message { get; set; }

        /// <summary>
        /// Файл технической квитанции, подтверждающий прием сообщения в ESOD,
        /// при этом факт загрузки имеет юридическое значение.
        /// </summary>
        public Files[] Files { get; set; }

        /// <summary>
        /// Only the comment text is defaulted; Id, Status and Files can stay null.
        /// </summary>
        public void normalize()
        {
            Message = Utils.normalizeStr(Message);
        }

    }
}
