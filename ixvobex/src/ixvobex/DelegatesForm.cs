/*
 * Declares internal delegate signatures for form callbacks: loading event lists with a filter,
 * final close with an error message, reloading or clearing rules and their flags, and redrawing
 * tree sections from a list of changes.
 */
using System.Collections.Generic;
using System.Windows.Forms;

using Npgsql;

using ixvobex;
using RcTranCore;
using System.Text.Json;


namespace ixvobex
{
    internal delegate void DelegateFormLoadEvents(REventMini[] evts, ListViewItem[] items, bool force_full_update, RChData_Indexes d_index, RCFilter filter);
    internal delegate void DelegateFormLoadEvents2(REventMini[] evts, RCFilter filter);
    internal delegate void DelegateFormFinalClose(string err_msg);
    internal delegate void DelegateFormRuleFullReload(ulong temp_hash, PsDb db_conn);
    internal delegate void DelegateFormRuleClearAll();
    internal delegate void DelegateFormRuleFlagsReload();
    internal delegate void DelegateFormTreeRedraw(List<EnIntRedrawSection> changes);
}
