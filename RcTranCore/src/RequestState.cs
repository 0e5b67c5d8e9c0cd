namespace RcTranCore
{
    /// <summary>
    /// Состояние задания (tr_requests.state): 1 - новое, 2 - выполняется, 3 - выполнено успешно, 4 - ошибка.
    /// Any - любое состояние (для выборки).
    /// </summary>
    public enum RequestState
    {
        Any = 0,
        Pending = 1,
        Running = 2,
        Done = 3,
        Error = 4
    }
}
