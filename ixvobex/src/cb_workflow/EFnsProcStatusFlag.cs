namespace ixvobex
{
    /// <summary>
    /// Флаги ошибок исходящего файла в s_fns_files.proc_status. Ни один модуль проекта их пока не
    /// выставляет; значения - свободные биты над CEFnsDocProcStatus (старший бит там 0x200000).
    /// </summary>
    public enum EFnsProcStatusFlag : uint
    {
        FNS_PROC_STATUS_ERR_OUT_READ = 0x00400000,   // ошибка чтения исходящего файла
        FNS_PROC_STATUS_ERR_OUT_IO = 0x00800000      // ошибка ввода-вывода исходящего файла
    };
}
