/*
 * Declares four enums of output-mode, element-state and volume-type codes; each holds only named
 * numeric values.
 */
using System.Windows.Forms;
using ixvobex;
using RcTranCore;
using Npgsql;

using lkcb_workflow;

namespace cb_workflow
{
    /// <summary>
    /// Values are not contiguous (0, 1, 2, then 10, 20, 100, 200), so they cannot be treated as a
    /// range or an array index.
    /// </summary>
    public enum FNS311OUTMODE
    {
        FNS311_OUT12 = 0,
        FNS311_OUT_C = 1,
        FNS311_OUT_D = 2,
        FNS311_OUT_1 = 10,
        FNS311_OUT_2 = 20,
        FNS311_SMEV_FNS = 100,
        FNS311_SMEV_SFR = 200
    };
    /// <summary>
    /// Starts at 1, so a default-initialised variable of this type, which is 0, matches no named
    /// member.
    /// </summary>
    public enum CB4512OUTMODE
    {
        CB4512_ESVT = 1,
        CB4512_ESKR = 2,
        CB4512_EKVT = 3,
        CB4512_EKKR = 4
    };

    public enum EDeltaArchElemState
    {
        DA_STATE_TYPE_NONE = 0,
        DA_STATE_TYPE_FILE = 1,
        DA_STATE_TYPE_ARCH = 2,
        DA_STATE_TYPE_MERGE = 3
    };

    public enum EDeltaArchVolumeType
    {
        DA_VOL_1459_IN = 1,
        DA_VOL_4512_IN = 2
    };
}
