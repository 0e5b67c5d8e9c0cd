namespace RcTranCore
{
    /// <summary>
    /// Направление сообщений: 0 - входящие, 1 - исходящие, 2 - все
    /// </summary>
    public enum IoType
    {
        In = 0,
        Out = 1,
        All = 2
    }
}
