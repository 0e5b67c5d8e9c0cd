namespace RcTranCore
{
    /// <summary>
    /// Тип события (tr_events.category). All - только для фильтра.
    /// </summary>
    public enum EventType
    {
        All = 0,
        Error = 1,
        Warning = 2,
        Info = 3,
        Debug = 4
    }
}
