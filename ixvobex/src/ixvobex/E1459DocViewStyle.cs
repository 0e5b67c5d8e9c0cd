/*
 * Defines two view-style codes for 1459 documents: inbound archive as 1 and outbound archive as 2.
 */
using System.Windows.Forms;

using ixvobex;
using RcTranCore;

using System.Security.Cryptography.X509Certificates;


using Npgsql;

namespace ixvobex
{
    public enum E1459DocViewStyle
    {
        DOC_VIEW_STYLE_1459_IN_ARCH = 1,
        DOC_VIEW_STYLE_1459_OUT_ARCH = 2
    };
}
