using System.IO;
using Xunit;

namespace ixvobex.Tests
{
    /// <summary>
    /// Archives made by outside programs: ARJ (&lt;program folder&gt;\ARJ\arj.exe) and makecab.exe,
    /// here the stand-ins of stubs/ that hand on to Debian's arj and gcab.
    /// </summary>
    public partial class RuleEngineTests
    {
        // as the service: its settings give CRIntOptions, whose ARJ path the worker sets before each pass
        private static void SetArjAsWorker()
        {
            string err;
            RCLocalServConfig srv = new RCLocalServConfig(Path.Combine(TrGlobal.StrExeDir, "rcoll_serv_conf.xml"), out err);
            CRMyArj.set_arj_dir(new CRIntOptions(srv).get_arj_app_path());
        }

        private static RCRuleOperationBase Cab(RCRuleOperationBase op)
        {
            op.load_from_xml(op.pack_to_xml().Replace("<use_cab>False</use_cab>", "<use_cab>True</use_cab>"));
            return op;
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void Farj_PacksTwoFiles_ThenFunarjReadsThemBack(bool cab)
        {
            SetArjAsWorker();
            Put("in/one.xml", "<a>один</a>");
            Put("in/two.txt", "two " + new string('z', 3000));
            Directory.CreateDirectory(P("pack"));
            RCRuleOperationBase farj = Op("FARJ", M("in\\*.*"), M("pack\\<RES_NAME>.arj"), "", "");
            RCRuleOperationBase funarj = Op("FUNARJ", "<RES>", M("out\\<RES_NAME>.<RES_EXT>"));
            SaveRule(cab ? Cab(farj) : farj, cab ? Cab(funarj) : funarj);

            RCWorkContext work = RunInRules();

            AssertNoError(work);
            Assert.Equal("<a>один</a>", File.ReadAllText(P("out/one.xml")));
            Assert.Equal("two " + new string('z', 3000), File.ReadAllText(P("out/two.txt")));
            Assert.False(File.Exists(P("in/one.xml")));
        }
    }
}
