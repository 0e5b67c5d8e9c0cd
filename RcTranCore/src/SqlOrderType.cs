namespace RcTranCore
{
    /// <summary>
    /// Порядок сортировки
    /// </summary>
    public enum SqlOrderType
    {
        Asc,
        Desc
    }
}
