namespace RcTranCore
{
    /// <summary>
    /// Параметр сообщения, по которому фильтрует правило: задача, тема, имена вложений
    /// </summary>
    public enum FilterKey
    {
        Taskname,
        Subject,
        ATTACH_VALS
    }
}
