namespace ixvobex
{
    /// <summary>
    /// Номера страниц tabWEProps (CFormWerba.4.Designer.cs) для событий ожидания квитанций 440.
    /// </summary>
    public enum EnVisControlsTabsIndexes
    {
        EN_VCTI_304NO_TAB = 2,      // tabWE_440_ENS_SMEV_WAIT_ACK
        EN_VCTI_440TAB = 3          // tabWE_440_WAIT_IZVTUB
    };
}
