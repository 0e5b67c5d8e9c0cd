namespace RcTranCore
{
    /// <summary>
    /// Статус сообщения Portal5 (строковое значение хранится в tr_msg_out.receipt_status)
    /// </summary>
    public enum MessageStatus
    {
        unknown,
        sent,
        delivered,
        error,
        processing,
        registered,
        rejected,
        certificate_expected,
        @new,
        read,
        replied,
        success
    }
}
