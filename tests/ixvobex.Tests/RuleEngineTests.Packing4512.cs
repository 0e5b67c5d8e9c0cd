using System.IO;
using Xunit;

namespace ixvobex.Tests
{
    public partial class RuleEngineTests
    {
        [Fact]
        public void Op4512Out_PacksTheDocumentWithItsSignature()
        {
            SetArjAsWorker();
            string bank = SignContact();
            // a new name each run: the day's cache of sent files is kept across runs
            string doc = "PS20505010000000000000_" + System.Guid.NewGuid().ToString("N").Substring(0, 8) + ".xml";
            Put("in/" + doc, "<Файл><THEADER date=\"" + System.DateTime.Now.ToString("dd.MM.yyyy") + "\"/></Файл>");
            Put("in/" + doc + ".SIGN", "signature");
            Directory.CreateDirectory(P("out"));
            SaveRule(Op("4512_OUT", M("in\\*.*"), M("out\\<RES_NAME>.<RES_EXT>"), bank, "1234", "0000", "10"));

            AssertNoError(RunInRules());

            // the transport archive: an ARJ around the signed inner ARJ, which holds the document and its signature
            string[] made = Directory.GetFiles(P("out"), "PSEI_1234_*.arj");
            Assert.Single(made);
            CRMyArj outer = new CRMyArj(made[0]);
            outer.extract_file_by_num(0, P("inner"));
            string inner = System.Text.Encoding.ASCII.GetString(File.ReadAllBytes(P("inner")));
            Assert.Contains(doc.ToUpper() + ".SIGN", inner.ToUpper());
        }
    }
}
