// Stand-in for part of the licence model (RCLicFunc, missing): names bits of the key. See README, "Stand-ins".
namespace ixvobex
{
    /// <summary>
    /// Bits of the key's second function byte.
    /// </summary>
    public enum RCLicFunc : byte
    {
        /// <summary>SMEV, bit 0x01 of the second byte (RCRuleOperationFns440In, CRWorkerTr.check_auth).</summary>
        LIC_FUNC2_SMEV = 0x01,
        /// <summary>The one bit of the second byte that no other check uses.</summary>
        LIC_FUNC2_AGREEMENT = 0x02
    }
}
