/*
 * Defines notification codes: check errors at 101 and 102 and reports at 110 and 120, inbound
 * before outbound.
 */
using System.Windows.Forms;
using System.Security.Cryptography;

using ixvobex;
using lkcb_workflow;

namespace lkcb_workflow
{
    public enum RCNotifyPSub5Type
    {
        NOTIFY_P5_IN_CHECK_ERROR = 101,
        NOTIFY_P5_OUT_CHECK_ERROR = 102,
        NOTIFY_P5_IN_REPORT = 110,
        NOTIFY_P5_OUT_REPORT = 120
    };
}
