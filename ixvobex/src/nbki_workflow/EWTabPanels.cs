namespace ixvobex
{
    /// <summary>
    /// Страницы свойств оповещений (tabNoteProps в CFormWerba.4.Designer.cs): номер равен порядку
    /// добавления страницы в tabNoteProps.
    /// </summary>
    public enum EWTabPanels
    {
        TP_NOTIFY_5930 = 13,        // tabPage5930
        TP_NOTIFY_NBKI = 21         // tabPageNoteNbki
    };
}
