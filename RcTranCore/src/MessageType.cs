namespace RcTranCore
{
    /// <summary>
    /// Тип сообщения Portal5 (значение параметра Type запроса)
    /// </summary>
    public enum MessageType
    {
        inbox,
        outbox
    }
}
