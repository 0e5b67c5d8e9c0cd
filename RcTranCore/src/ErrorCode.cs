namespace RcTranCore
{
    /// <summary>
    /// Код результата операции. None - успешное выполнение.
    /// </summary>
    public enum ErrorCode
    {
        None = 0,
        User,
        DbConnect,
        DbData
    }
}
