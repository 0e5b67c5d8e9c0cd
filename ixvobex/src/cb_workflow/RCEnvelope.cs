/*
 * Declares four enums of numeric codes: SMEV envelope kinds, the EnWe base types, EnWe types and
 * EnWe element types. Values are grouped into numeric blocks rather than numbered in sequence, so
 * related members share a block and gaps are left between blocks. Several enums derive their codes
 * from a paired code by a fixed offset, so adding a member means keeping that arithmetic.
 */
using System.Windows.Forms;
using ixvobex;
using RcTranCore;
using Npgsql;

namespace cb_workflow
{
    public enum EnSmevEnvelopeType
    {
        ENV_SMEV_UNKNOWN = 0,

        ENV_SMEV_IN_ARCH_REQUEST_ENS_402 = 10,
        ENV_SMEV_IN_ARCH_REQUEST_ENS_403 = 11,
        ENV_SMEV_IN_ARCH_REQUEST_6952 = 12,
        ENV_SMEV_IN_ARCH_REQUEST_FNS_311 = 20,
        ENV_SMEV_IN_ARCH_REQUEST_SFR_311 = 21,

        /// <summary>
        /// Each response code is its request counterpart plus 1000, e.g. ENS_402 request 10 pairs
        /// with response 1010, and FNS_311 request 20 pairs with response 1020.
        /// </summary>
        ENV_SMEV_IN_ARCH_RESPONSE_ENS_402 = 1010,
        ENV_SMEV_IN_ARCH_RESPONSE_ENS_403 = 1011,
        ENV_SMEV_IN_ARCH_RESPONSE_6952 = 1012,
        ENV_SMEV_IN_ARCH_RESPONSE_FNS_311 = 1020,
        ENV_SMEV_IN_ARCH_RESPONSE_SFR_311 = 1021,

        /// <summary>
        /// The reject code 9999 lies outside both the request block and the response block.
        /// </summary>
        ENV_SMEV_REQUEST_REJECT = 9999
    };
    //перечень родительских классов
    public enum EnWeTypeBase
    {
        EN_WE_BASE_TYPE_NOT_SET = 0,

        EN_WE_BASE_TYPE_440ENS = 1,
        EN_WE_BASE_TYPE_311P = 2,

        /// <summary>
        /// The SKZI values 10 and 20 sit apart from the 1–2 block, and 99 is kept for OTHER.
        /// </summary>
        EN_WE_BASE_TYPE_SKZI_SIG = 10,
        EN_WE_BASE_TYPE_SKZI_CPRO = 20,

        EN_WE_BASE_TYPE_OTHER = 99
    };

    //перечень типов  
    public enum EnWeType
    {
        EN_WE_TYPE_NOT_SET = 0,

        /// <summary>
        /// Type codes step by 100, one per hundred, from 100 up to 900.
        /// </summary>
        EN_WE_TYPE_440ENS_440_WAIT_UV_IN = 100,
        EN_WE_TYPE_440ENS_440_WAIT_FILE_KVIT_IN = 200,
        EN_WE_TYPE_440ENS_SMEV_WAIT_SEND = 300,
        EN_WE_TYPE_440ENS_SMEV_WAIT_ARCH_SMEV_SEND_KVIT = 400,
        EN_WE_TYPE_440ENS_SMEV_WAIT_ARCH_KVIT_IN = 500,
        EN_WE_TYPE_440ENS_SMEV_WAIT_FILE_KVIT_IN = 600,

        EN_WE_TYPE_440ENS_SMEV_CHECK_ADAPTER_DIRS = 700,
        EN_WE_TYPE_440ENS_SMEV_CHECK_ADAPTER_OVERFLOW_DIRS = 800,

        EN_WE_TYPE_OTHER_CHECK_FILE_IN_DIR = 900
    };

    public enum EnWeElType
    {
        /// <summary>
        /// Each element code here is its EnWeType counterpart plus one, e.g. WAIT_UV_IN type 100
        /// gives element 101 and CHECK_ADAPTER_DIRS 700 gives 701.
        /// </summary>
        EN_WE_EL_TYPE_440ENS_440_WAIT_UV_IN = 101,
        EN_WE_EL_TYPE_440ENS_SMEV_WAIT_SEND = 301,
        EN_WE_EL_TYPE_440ENS_SMEV_WAIT_ARCH_SMEV_SEND_KVIT = 401,
        EN_WE_EL_TYPE_440ENS_SMEV_WAIT_ARCH_KVIT_IN = 501,
        EN_WE_EL_TYPE_440ENS_SMEV_CHECK_ADAPTER_DIRS = 701,
        //элементы группы проверки размера папок:
        EN_WE_EL_TYPE_RCOLL_INTERNAL_CHECK_SMEV_CBA_IN_DIR_SIZE = 10001,
        EN_WE_EL_TYPE_RCOLL_INTERNAL_CHECK_SMEV_SMEV_ARCH_IN_DIR_SIZE = 10002,
        EN_WE_EL_TYPE_RCOLL_INTERNAL_CHECK_SMEV_SMEV_INT_MSG_DIR_SIZE = 10003,
        /// <summary>
        /// In the size-check block the hundreds digit picks the flow (00 plain, 01 FNS, 02 SFR, 03
        /// 403, 04 6952) and the last digit the directory (1 CBA_IN, 2 ARCH_IN, 3 INT_MSG), e.g.
        /// 10203 is SFR INT_MSG.
        /// </summary>
        EN_WE_EL_TYPE_RCOLL_INTERNAL_CHECK_SMEV311FNS_CBA_IN_DIR_SIZE = 10101,
        EN_WE_EL_TYPE_RCOLL_INTERNAL_CHECK_SMEV311FNS_SMEV_INT_MSG_DIR_SIZE = 10103,
        EN_WE_EL_TYPE_RCOLL_INTERNAL_CHECK_SMEV311SFR_CBA_IN_DIR_SIZE = 10201,
        EN_WE_EL_TYPE_RCOLL_INTERNAL_CHECK_SMEV311SFR_SMEV_INT_MSG_DIR_SIZE = 10203,
        EN_WE_EL_TYPE_RCOLL_INTERNAL_CHECK_SMEV403_CBA_IN_DIR_SIZE = 10301,
        EN_WE_EL_TYPE_RCOLL_INTERNAL_CHECK_SMEV403_SMEV_INT_MSG_DIR_SIZE = 10303,
        EN_WE_EL_TYPE_RCOLL_INTERNAL_CHECK_SMEV6952_CBA_IN_DIR_SIZE = 10401,
        EN_WE_EL_TYPE_RCOLL_INTERNAL_CHECK_SMEV6952_SMEV_INT_MSG_DIR_SIZE = 10403,
        /// <summary>
        /// 10010 falls inside the numeric range of the size checks, although its name does not
        /// refer to a directory size.
        /// </summary>
        EN_WE_EL_TYPE_RCOLL_INTERNAL_CHECK_440_IN_DAYLY = 10010,

        // 1459 Autogenobe checks
        EN_WE_EL_TYPE_1459_IN_AUTOGEN_CHECK_DT = 11000,
        EN_WE_EL_TYPE_1459_IN_AUTOGEN_CHECK_SF = 11001
    };
}
