/*
 * Defines internal document type codes, with zero meaning not set and the set codes numbered 100
 * through 105.
 */
using System.Windows.Forms;
using Npgsql;
using ixvobex;


namespace cb_azv
{
    public enum EDocAZVInternalType
    {
        DOC_TYPE_AZV_NOT_SET = 0,
        DOC_TYPE_AZV_ZBR = 100,
        DOC_TYPE_AZV_BVS = 101,
        DOC_TYPE_AZV_BVD = 102,
        DOC_TYPE_AZV_PB1 = 103,
        DOC_TYPE_AZV_IESR2 = 104,
        DOC_TYPE_AZV_ZKZ = 105
    };
}
