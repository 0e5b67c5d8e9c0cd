using System;

namespace EsodHttpClient
{
    /// <summary>
    /// Message as returned by the REST endpoint, deserialized from JSON by property name.
    /// </summary>
    public class Message
    {
        /// <summary>
        /// Unique message identifier in format designator/route
        /// </summary>
        public string Id { get; set; }

        /// <summary>
        /// User defined message identifier assigned by message sender. 
        /// Use for linking messages. Length is up to 50 symbols
        /// </summary>
        public string CorrelationId { get; set; }

        /// <summary>
        /// User defined message identifier. Several messages can have the same GroupId. 
        /// Length is up to 50 symbols
        /// </summary>
        public string GroupId { get; set; }

        /// <summary>
        /// Message type. Length is up to 32 characters
        /// </summary>
        public string Type { get; set; }

        /// <summary>
        /// Message title. Length up to 256 characters.
        /// </summary>
        public string Title { get; set; }

        /// <summary>
        /// Message body. Maximum up to 100Mb.
        /// </summary>
        public string Text { get; set; }


        /// <summary>
        /// Message creation date. In local time.
        /// </summary>
        public DateTime CreationDate { get; set; }

        /// <summary>
        /// Date of the last modification message or one of its Receipt. 
        /// May be null, that means that date equal to CreationDate.
        /// In local time.
        /// </summary>
        public DateTime? UpdatedDate { get; set; }

        /// <summary>
        /// Message status
        /// Creating - message is creating now. It is possible to add/delete attachments.
        /// Sent - message is sent to ESOD
        /// Delivered - message is delivered to interaction partner?s mailbox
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
        /// Name of the business process 
        /// </summary>
        public string TaskName { get; set; }

        /// <summary>
        /// Unique message register number. Length is up to 24 symbols
        /// </summary>
        public string RegNumber { get; set; }

        /// <summary>
        /// Total message size. 
        /// It is calculated as the sum of the size of the message text 
        /// and the each file in message.
        /// </summary>
        public int? TotalSize { get; set; }


        /// <summary>
        /// Contains information about the message sender
        /// </summary>
        public Sender Sender { get; set; }

        /// <summary>
        /// File with message is attachments
        /// </summary>
        public Files[] Files { get; set; }

        /// <summary>
        /// Message has one technical receipt that shows that Responder has loaded the data
        /// with no ESOD validation error. Business message may contain several business receipt; 
        /// each receipt shows that partner?s organization took special action with appropriate date.
        /// </summary>
        public Receipt[] Receipts { get; set; }

        /// <summary>
        /// Replaces nulls with empty strings and a missing TotalSize with 0, so callers can use the
        /// fields without null checks.
        /// </summary>
        public void normalize()
        {
            // A null TotalSize means the JSON had no size; 0 stands in for it after this call.
            if(TotalSize == null)
            {
                TotalSize = 0;
            }
            // Id and Status are not normalized and can still be null when the JSON omits them.
            CorrelationId = Utils.normalizeStr(CorrelationId);
            GroupId = Utils.normalizeStr(GroupId);
            Type = Utils.normalizeStr(Type);
            Title = Utils.normalizeStr(Title);
            Text = Utils.normalizeStr(Text);
            TaskName = Utils.normalizeStr(TaskName);
            RegNumber = Utils.normalizeStr(RegNumber);

            // Nested objects may be absent in the JSON, so each is checked before normalizing.
            if (Sender != null)
            {
                Sender.normalize();
            }

            if (Files != null)
            {
                foreach (var file in Files)
                {
                    file.normalize();
                }
            }


            if (Receipts != null)
            {
                // Receipt files are not normalized here; only the receipt comment text is.
                foreach (var receip in Receipts)
                {
                    receip.normalize();
                }
            }
        }
    }
}
