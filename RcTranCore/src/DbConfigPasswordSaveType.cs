namespace RcTranCore
{
    /// <summary>
    /// Способ сохранения пароля в файле настроек подключения к БД
    /// </summary>
    public enum DbConfigPasswordSaveType
    {
        Encrypted,
        Masked
    }
}
