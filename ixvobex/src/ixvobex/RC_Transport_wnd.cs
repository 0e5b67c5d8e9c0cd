/*
 * Declares internal delegates for reporting event and message errors and for delivering a reloaded
 * message list, plus a column sort direction enum.
 */
using System.Windows.Forms;

using Npgsql;

using ixvobex;
using RcTranCore;
using System.Text.Json;


namespace ixvobex
{
    internal delegate void DelegateFormShowEventsError(string err_msg);
    internal delegate void DelegateFormReloadMsgError(string err_msg, RCMFilterBase f1);
    internal delegate void DelegateFormReloadMsgOut(RMessageList msgs, RCMFilterBase f1, bool db_reset, RCTagListInfo l_info,RCMFilterUpdateOptions update_opts);

    public enum EColSortDir
    {
        SORT_NOT_SET = 0,
        SORT_DIR_UP = 1,
        /// <summary>
        /// Down is -1 and up is 1, so the value works as a sign multiplier on a comparison; zero
        /// means not set.
        /// </summary>
        SORT_DIR_DOWN = -1
    };
}
