/*
 * Defines internal document type codes in two blocks, 100 to 111 and 200 to 211, each closed by a
 * code ending in 99 (199 and 299), with zero meaning not set.
 */
using lkcb_workflow;
using ixvobex;
using RcTranCore;
using Npgsql;

namespace lkcb_workflow
{
    public enum EDoc5930InternalType
    {
        DOC_TYPE_5930_NOT_SET = 0,
        DOC_TYPE_5930_C100 = 100,
        DOC_TYPE_5930_C101 = 101,
        DOC_TYPE_5930_C102 = 102,
        DOC_TYPE_5930_C103 = 103,
        DOC_TYPE_5930_C104 = 104,
        DOC_TYPE_5930_C105 = 105,
        DOC_TYPE_5930_C106 = 106,
        DOC_TYPE_5930_C107 = 107,
        /// <summary>
        /// No member has value 108; the first block jumps from 107 to 109, while the second block
        /// covers every value from 200 to 211.
        /// </summary>
        DOC_TYPE_5930_C109 = 109,
        DOC_TYPE_5930_C110 = 110,
        DOC_TYPE_5930_C111 = 111,
        DOC_TYPE_5930_C199 = 199,

        DOC_TYPE_5930_C200 = 200,
        DOC_TYPE_5930_C201 = 201,
        DOC_TYPE_5930_C202 = 202,
        DOC_TYPE_5930_C203 = 203,
        DOC_TYPE_5930_C204 = 204,
        DOC_TYPE_5930_C205 = 205,
        DOC_TYPE_5930_C206 = 206,
        DOC_TYPE_5930_C207 = 207,
        DOC_TYPE_5930_C208 = 208,
        DOC_TYPE_5930_C209 = 209,
        DOC_TYPE_5930_C210 = 210,
        DOC_TYPE_5930_C211 = 211,
        DOC_TYPE_5930_C299 = 299        
    };
}
