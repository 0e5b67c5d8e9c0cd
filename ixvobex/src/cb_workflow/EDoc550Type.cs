/*
 * Defines document type codes: transport files in and out take 201 and 202, the other kinds take
 * 211 to 214, and zero means not set.
 */
using System.Windows.Forms;
using ixvobex;
using RcTranCore;
using Npgsql;

namespace cb_workflow
{
    public enum EDoc550Type
    {
        DOC_TYPE_550_TRANSP_FILE_IN     = 201,
        DOC_TYPE_550_TRANSP_FILE_OUT    = 202,

        DOC_TYPE_550_DOC_IN             = 211,
        DOC_TYPE_550_UV_IN              = 213,
        DOC_TYPE_550_UV_OUT             = 214,

        DOC_TYPE_NOT_SET = 0
    }
}
