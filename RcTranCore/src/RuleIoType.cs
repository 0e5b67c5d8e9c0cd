namespace RcTranCore
{
    /// <summary>
    /// Направление сообщений правила (tr_rules.io_type): 0 - входящие, 1 - исходящие, 2 - все
    /// </summary>
    public enum RuleIoType
    {
        Inbox = 0,
        Outbox = 1,
        All = 2
    }
}
