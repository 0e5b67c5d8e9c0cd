using System.IO;
using Xunit;

namespace ixvobex.Tests
{
    public partial class RuleEngineTests
    {
        /// <summary>
        /// 4512_IN reads each FNS receipt of a received archive with read_incoming_qvit_specs;
        /// a receipt whose result says the document was not accepted marks it as refused.
        /// </summary>
        [Fact]
        public void In4512_FnsReceiptNotAccepted_MarksTheDocumentRefused()
        {
            // an FNS receipt (FS..., character 21 is '5') for the sent document PS0001.xml
            string kvit = P("FS0000000000000000000501.xml");
            File.WriteAllText(kvit, "<?xml version=\"1.0\" encoding=\"utf-8\"?>\r\n" +
                "<KVIT><ES>PS0001.xml</ES><REZ_ES>не принято</REZ_ES></KVIT>");

            string err;
            Doc4512Requistes req = new Doc4512DbFactory(fx.Db, EDocIOType.DOC_IN).read_incoming_qvit_specs(kvit, "arch.zip", out err);

            Assert.True(req != null, err);
            Assert.Equal(EDoc4512InternalType.DOC_TYPE_4512_KVIT_FNS_FE, req.doc_internal_type);
            Assert.Equal(CE4512DocProcStatus.DOC4512_FNS_DOC_STATUS_BAD, req.doc_proc_status);
        }
    }
}
