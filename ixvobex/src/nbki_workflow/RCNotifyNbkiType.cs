/*
 * Defines notification codes: 1 for info, 2 for error, and 20 for a ticket warning.
 */
using RcTranCore;
using ixvobex;
namespace nbki_workflow {
    public enum RCNotifyNbkiType {
        NOTIFY_NBKI_OUT_INFO =1,
        NOTIFY_NBKI_OUT_ERR =2,
        NOTIFY_NBKI_OUT_TICKET2_WARN= 20
    };
}
