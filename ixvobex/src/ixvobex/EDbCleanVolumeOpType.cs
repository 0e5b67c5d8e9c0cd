/*
 * Defines five database clean operation codes, numbered 1 to 5; no member has the value zero.
 */
using System.Windows.Forms;
using ixvobex;

namespace ixvobex
{
    public enum EDbCleanVolumeOpType
    {
        DB_CLEAN_TYPE_FNS311=1,
        DB_CLEAN_TYPE_FNS440 = 2,
        DB_CLEAN_TYPE_FNS4512 = 3,
        DB_CLEAN_TYPE_FNS1459 = 4,
        DB_CLEAN_TYPE_EVT = 5
    }
}
