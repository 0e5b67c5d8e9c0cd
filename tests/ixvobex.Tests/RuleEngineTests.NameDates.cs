/*
 * Checks that FNS440_OUT refuses a document whose name holds an impossible date: it logs one file
 * error and writes nothing to the output folder.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace ixvobex.Tests
{
    public partial class RuleEngineTests
    {
        [Fact]
        public void Fns440Out_DocumentNameWithNoCalendarDate_IsRejectedForItsDate()
        {
            SetArjAsWorker();
            string fns = SignContact();
            // where the RPO name holds its date stand the digits 20241399: no such day
            Put("in/RPO19999999_111120241399_000001.xml", "<a/>");
            Directory.CreateDirectory(P("out"));
            SaveRule(Op("FNS440_OUT", M("in\\*.xml"), M("out\\<RES_NAME>.<RES_EXT>"), fns, "4525000"));
            Logged();

            RunInRules();

            // Single fails the test if the run logged no such error or more than one.
            REvent evt = Logged().OfType<REventRuleFileError>().Single();
            Assert.Contains("RPO19999999_111120241399_000001.xml:Не удалось прочитать дату документа", evt.get_short_message());
            Assert.Empty(Directory.GetFiles(P("out")));
        }
    }
}
