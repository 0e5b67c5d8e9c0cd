namespace RcTranCore
{
    /// <summary>
    /// Вывод сообщения о ходе создания / обновления БД
    /// </summary>
    public delegate void ProcessInfo(string info);
}
