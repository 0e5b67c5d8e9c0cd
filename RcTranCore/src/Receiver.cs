namespace RcTranCore
{
    /// <summary>
    /// Получатель исходящего сообщения
    /// </summary>
    public class Receiver
    {
    }
}
