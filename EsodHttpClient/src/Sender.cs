namespace EsodHttpClient
{
    /// <summary>
    /// Identifiers of the sending organization; all may be missing in the JSON.
    /// </summary>
    public class Sender
    {
        /// <summary>
        /// INN - taxpayer identification number
        /// </summary>
        public string Inn { get; set; }

        /// <summary>
        /// OGRN - state registration number
        /// </summary>
        public string Ogrn { get; set; }

        /// <summary>
        /// BIK organization in banking system of RF
        /// </summary>
        public string Bik { get; set; }

        /// <summary>
        /// RegNum - sender identifier in BPM
        /// </summary>
        public string RegNum { get; set; }

        /// <summary>
        /// Department code. используется, как дополнительный
        /// элемент идентификации подразделений, не имеющих собственного
        /// идентификатора в системе BPM ЭСИД.
        /// </summary>
        public string DivisionCode { get; set; }

        /// <summary>
        /// Turns every null identifier into an empty string so callers can compare or print them
        /// directly.
        /// </summary>
        public void normalize()
        {
            Inn = Utils.normalizeStr(Inn);
            Ogrn = Utils.normalizeStr(Ogrn);
            Bik = Utils.normalizeStr(Bik);
            RegNum = Utils.normalizeStr(RegNum);
            DivisionCode = Utils.normalizeStr(DivisionCode);
        }
    }
}
