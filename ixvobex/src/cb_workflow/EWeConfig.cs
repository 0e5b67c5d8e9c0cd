namespace ixvobex
{
    /// <summary>
    /// Страницы свойств контролируемых событий (tabWEProps в CFormWerba.4.Designer.cs): номер равен
    /// порядку добавления страницы в tabWEProps.
    /// </summary>
    public enum EWeConfig
    {
        UA_CFG_PAGE_NOTIFY440ENS_SMEV_WAIT_ARCH_KVIT_IN = 4,      // tabWE_440_ENS_SMEV_WAIT_KVIT_ARCH
        UA_CFG_PAGE_NOTIFY440ENS_SMEV_CHECK_ADAPTER_DIRS = 5      // tabWE_440_ENS_SMEV_CHECK_ADAPT_DIRS
    };
}
