// Stand-in for part of the licence model (EnOpLicenseLimit, missing): names a bit of the key. See README, "Stand-ins".
namespace ixvobex
{
    /// <summary>
    /// Per-operation bits of the key's second function byte.
    /// </summary>
    public enum EnOpLicenseLimit : byte
    {
        /// <summary>VBK-181, bit 64 of the second byte (CRWorkerTr.check_auth).</summary>
        OP_LIC_LIMIT_VBK_181_OUT = 64
    }
}
