// Stand-in for part of the licence model (RCAuthModel, missing): names a bit of the key. See README, "Stand-ins".
namespace ixvobex
{
    /// <summary>
    /// Special bits of the key's feature byte.
    /// </summary>
    public class RCAuthModel
    {
        /// <summary>
        /// LKEY_ALLOW_FORM_MARGIN guards the calendar, which the other checks read as bit 2
        /// (CFormIxvoBex.8, CRWorkerTr.check_auth).
        /// </summary>
        public enum EnKeySpecialBit : byte { LKEY_ALLOW_FORM_MARGIN = 2 }
    }
}
