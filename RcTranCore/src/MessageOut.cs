/*
 * Carries the data of an outgoing message: task, title, text, receivers, correlation and group
 * identifiers, and attached files. It has only settable properties and no behaviour.
 */
namespace RcTranCore
{
    /// <summary>
    /// Исходящее сообщение для отправки на Portal5
    /// </summary>
    public class MessageOut
    {
        public string Task { get; set; }
        public string Title { get; set; }
        public string Text { get; set; }
        public Receiver[] Receivers { get; set; }
        public string CorrelationId { get; set; }
        public string GroupId { get; set; }
        public FileOut[] Files { get; set; }
    }
}
