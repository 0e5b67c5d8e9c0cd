namespace RcTranCore
{
    /// <summary>
    /// Действие правила над сообщением.
    /// Значения 0 и 1 совпадают со старым полем tr_rules.action:
    /// 0 - сохранение конверта, 1 - сохранение конверта и файлов (выгрузка).
    /// ROUTER - передача сообщения маршрутизатору.
    /// </summary>
    public enum ActionKey
    {
        SaveEnvelope = 0,
        Unload = 1,
        ROUTER = 2
    }
}
