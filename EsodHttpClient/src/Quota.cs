namespace EsodHttpClient
{
    /// <summary>
    /// Mailbox quota returned by the profile endpoint; values are in megabytes.
    /// </summary>
    public class Quota
    {
        /// <summary>
        /// Выделенный абоненту размер дискового пространства, Мб
        /// </summary>
        public long TotalQuota { get; set; }

        /// <summary>
        /// Размер дискового пространства, занятый электронными сообщениями, Мб
        /// </summary>
        public long UsedQuota { get; set; }

        /// <summary>
        /// Размер сообщения, Мб
        /// </summary>
        public long MessageSize { get; set; }
    }
}
