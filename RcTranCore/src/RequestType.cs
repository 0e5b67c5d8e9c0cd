/*
 * Numeric request types as stored in the database; the value 5 is not assigned to any member.
 */
namespace RcTranCore
{
    /// <summary>
    /// Тип задания (tr_requests.tr_type)
    /// </summary>
    public enum RequestType
    {
        SendMessage = 1,
        LoadMessage = 2,
        CheckReceipts = 3,
        UpdatePortalConfig = 4,
        UpdateCheckupFilters = 6
    }
}
