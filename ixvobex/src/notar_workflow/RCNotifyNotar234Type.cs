/*
 * Defines notification codes: info at 1 and 2 and errors at 10 and 12, inbound before outbound.
 */
using RcTranCore;
using ixvobex;

namespace notar_workflow {
    public enum RCNotifyNotar234Type
    {
        NOTIFY_NOTAR_234_IN_INFO = 1,
        NOTIFY_NOTAR_234_OUT_INFO = 2,
        NOTIFY_NOTAR_234_IN_ERR = 10,
        NOTIFY_NOTAR_234_OUT_ERR = 12
    };
}
