using System;

namespace ixvobex
{
    /// <summary>
    /// Values passed to RCfData.begin_db_work as compare_state.
    /// </summary>
    public static class BASE_DATA
    {
        /// <summary>
        /// No database state to compare against: the save is not refused for a changed state.
        /// </summary>
        public const UInt64 BLOCK_REASON_NONE = 0;
    }
}
