using System.Collections.Generic;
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
            RCRuleOperationBase farj = Op("FARJ", M("in\\*.*"), M("pack\\<RES_NAME>.arj"), "", "");
            RCRuleOperationBase funarj = Op("FUNARJ", "<RES>", M("out\\<RES_NAME>.<RES_EXT>"));
            SaveRule(cab ? Cab(farj) : farj, cab ? Cab(funarj) : funarj);

            RCWorkContext work = RunInRules();

            AssertNoError(work);
            Assert.Equal("<a>один</a>", File.ReadAllText(P("out/one.xml")));
            Assert.Equal("two " + new string('z', 3000), File.ReadAllText(P("out/two.txt")));
            Assert.False(File.Exists(P("in/one.xml")));
        }

        [Fact]
        public void Fns440Out_PacksTheDocumentsIntoATransportArchive()
        {
            SetArjAsWorker();
            string fns = SignContact();
            string day = System.DateTime.Now.ToString("yyyyMMdd");
            Put("in/BZ1_RPO19999999_1111" + day + "_000001.xml", "<a/>");
            Put("in/BZ1_RPO19999999_1111" + day + "_000002.xml", "<b/>");
            Directory.CreateDirectory(P("out"));
            SaveRule(Op("FNS440_OUT", M("in\\*.xml"), M("out\\<RES_NAME>.<RES_EXT>"), fns, "4525000"));

            RCWorkContext work = RunInRules();

            // with no licence key the step still packs and copies out, and registers nothing (Cb440OutContext.set_auth_stop)
            AssertNoError(work);
            // the transport archive: an ARJ that holds the signed inner ARJ of both documents
            string[] made = Directory.GetFiles(P("out"), "AFN_4525000_MIFNS00_*_00001.arj");
            Assert.Single(made);
            CRMyArj outer = new CRMyArj(made[0]);
            List<string> names;
            outer.get_f_names(out names);
            Assert.Equal(new[] { Path.GetFileName(made[0]) }, names);
            outer.extract_file_by_num(0, P("inner"));
            string inner = System.Text.Encoding.ASCII.GetString(File.ReadAllBytes(P("inner")));
            Assert.Contains("BZ1_RPO19999999_1111" + day + "_000001.xml", inner);
            Assert.Contains("BZ1_RPO19999999_1111" + day + "_000002.xml", inner);
            Assert.Empty(Directory.GetFiles(P("in")));
        }
    }
}
