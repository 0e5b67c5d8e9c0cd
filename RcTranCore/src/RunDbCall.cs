namespace RcTranCore
{
    /// <summary>
    /// Действие с БД, выполняемое через DbCaller.Process на открытом подключении
    /// </summary>
    public delegate void RunDbCall(DbCaller dbCaller);
}
