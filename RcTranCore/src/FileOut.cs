namespace RcTranCore
{
    /// <summary>
    /// Файл исходящего сообщения
    /// </summary>
    public class FileOut
    {
        public string Name { get; set; }
        public long Size { get; set; }
        public bool Encrypted { get; set; }
        /// <summary>
        /// Имя файла, подписью для которого является данный файл
        /// </summary>
        public string SignedFile { get; set; }
        /// <summary>
        /// Полный путь к файлу на диске
        /// </summary>
        public string FilePath;
    }
}
