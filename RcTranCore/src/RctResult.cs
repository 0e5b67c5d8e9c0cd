/*
 * Holds the outcome of an operation in mutable fields that start as success with empty texts. Set
 * fills them either from explicit values or from an RctException.
 */
namespace RcTranCore
{
    /// <summary>
    /// Результат выполнения операции: код ошибки, сообщение и дополнительное описание
    /// </summary>
    public class RctResult
    {
        public ErrorCode Code = ErrorCode.None;
        public string Message = "";
        public string MessageEx = "";

        public void Set(ErrorCode code, string message, string messageEx)
        {
            Code = code;
            // Null texts become empty strings, so ToString never sees null.
            Message = message ?? "";
            MessageEx = messageEx ?? "";
        }

        public void Set(RctException e)
        {
            Set(e.Code, e.Message, e.MessageEx);
        }

        public bool IsOk()
        {
            return Code == ErrorCode.None;
        }

        public override string ToString()
        {
            // The two texts are joined with one space: Message "A" with MessageEx "" gives "A",
            // and with MessageEx "B" gives "A B".
            return string.IsNullOrEmpty(MessageEx) ? Message : Message + " " + MessageEx;
        }
    }
}
