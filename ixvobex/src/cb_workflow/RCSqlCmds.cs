namespace ixvobex
{
    /// <summary>
    /// Имена таблиц и столбцов, которые запросы событий ожидания (RCWeNotify...) собирают из констант.
    /// </summary>
    public static class RCSqlCmds
    {
        public const string S_WE_EVENTS = "s_we_events";
        public const string WAS_EVT_FIRED = "was_evt_fired";
        public const string S_FNS_FILES = "s_fns_files";
        public const string TR_FILE_ID = "_tr_file_id";
        public const string IO_TYPE = "io_type";
    }
}
