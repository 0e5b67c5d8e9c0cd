/*
 * Declares two document type enums that share one numeric scheme and an enum of template tag
 * types.
 */
using System.Windows.Forms;

using RcTranCore;
using ixvobex;
using Npgsql;

using BrateTor;

namespace lkcb_workflow
{
    /// <summary>
    /// Uses the same numbers as EP5DocOESInternalType: 10 and 11 for in and out documents, 1001 and
    /// 1002 for transport files, 100 for the signature file.
    /// </summary>
    public enum EDocKycInternalType
    {
        DOC_TYPE_KYC_NOT_SET = 0,
        DOC_TYPE_KYC_TRANSP_FILE_FROM_KO = 1001,
        DOC_TYPE_KYC_TRANSP_FILE_TO_KO = 1002,

        DOC_TYPE_KYC_IN_DOC = 10,
        DOC_TYPE_KYC_OUT_DOC = 11,

        DOC_TYPE_KYC_TRANSP_FILE_SIG = 100
    };

    public enum EP5DocOESInternalType
    {
        DOC_TYPE_P5_OES_NOT_SET = 0,

        DOC_TYPE_P5_OES_IN_DOC = 10,
        DOC_TYPE_P5_OES_OUT_DOC = 11,

        DOC_TYPE_P5_TRANSP_FILE_FROM_KO = 1001,
        DOC_TYPE_P5_TRANSP_FILE_TO_KO = 1002,
        DOC_TYPE_P5_TRANSP_FILE_SIG = 100
    };

    public enum EP5RuleTagTyp
    {
        P5_TEMPL_OUT_TAG_KYC = 1,
        P5_TEMPL_IN_TAG_KYC = 2
    };

}
