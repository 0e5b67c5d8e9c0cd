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
        // a password-less PFX (CN=ARJ Test, RSA): the own key of the signature settings of FNS440_OUT
        private const string ArjTestPfx =
              "MIIGAQIBAzCCBccGCSqGSIb3DQEHAaCCBbgEggW0MIIFsDCCAq8GCSqGSIb3DQEHBqCCAqAwggKcAgEAMIIClQYJKoZIhvcNAQcB"
            + "MBwGCiqGSIb3DQEMAQMwDgQIKjSKhcYJbxUCAggAgIICaFlwXu1nPV0CfFV7RUUbcqNJ2LIKfOmPcwBq5XTy3gMGpXWDynhwd3lE"
            + "ElNumTrMLjn2X9/+IDu8M1AzWVxn90qWHc+tQ0bNfSz+Wo/pgDKyEb5+e6lbB7iq6FxU2NecApNo/z5DSPzl6LyrndLTqImvQVH4"
            + "LkkBFbYqETlkBUPg671dtWmV9LCnsci0/QX3ArLkaghK8xmvw6H9RCrpqD+ofyyAXVePXHIsRpk1Z5/WQ5xvOkTIR7BWcMVDSycj"
            + "puVziVkl6u4IM3ylwP/Ioktfa/2/PNl8oGv7tuNnJ4sz9lMeKniNI3Cx5ZZr1BeESYOg4c65nVg7etoRDtw4DYHfE6n6qKS5UNOG"
            + "idw2hA6277D2kVrLELrasQAF4/uq3DTQUODNM26UJasLVFcuTBHC00M1EwTu7am2iojENkBo6IeQnlIVy+tfgrx0u16vNNkXCbPG"
            + "Wa0RRqq2z9QH6qOFIOSA5wOnqJDerXyoAleZ4k56tu9QWobbZ2K0GUWhyCtPJLN1y6FIuGuAhWhf/xNGWHa1uJ8kb8pcZAF6lMwc"
            + "YwoiMlyuxmRkU2jOKi0CyN70TePSWgYtHWC3p0r5VQTRHEBBswNDn5fh65ykCMhXoAxJsIlVR14q+4Ykwg3Nkru3TXK5wb6K4CvE"
            + "AIV8eH7yjiJ5s34BdJKmsZWg3kc9VNToWnQF7pc+D0FqtKSMZK6HKAIqiYCd9BwJxLbt1qN3QtX5stb5W5Lkc/9nc4zUc1QllrEH"
            + "IOPqVwnQb1vlpY9XSTvzYt6rvGzqUlhG9pDxbXCCXJl1tMq6F+kZWkkr3pvQSqJzipIwggL5BgkqhkiG9w0BBwGgggLqBIIC5jCC"
            + "AuIwggLeBgsqhkiG9w0BDAoBAqCCAqYwggKiMBwGCiqGSIb3DQEMAQMwDgQIM/aPX86xG14CAggABIICgEJB6jz7XBC+vODa04hq"
            + "RVO/FBqXbVBR95psILTbQ35XHwRtG0SI2CE9s5+7Oe/0pAtb4Jze9+Uv+QhAyIG0fhHnICAIZjEozgYYXk8YVfpL8ZxPCJ0EzEFC"
            + "iooUmiS6ADUbHo/v4bLvutwfAI6v6JNnPOwWMh6iSumrohpTSSWYFpiYQJhjk3xjxX0KwN7DU/Hc42Sggpu+u4Thy+Abd8ecveXP"
            + "66nKPFBGtps1mMkKHLaNfjgXLVpHccee287SwlgnrM912FknuAAPAf9/kfiYRR5J/HyMmt8qbE25leknmrGPhSRwGxnF97quBNvz"
            + "Gxw1LQTjrrf8A5s9M9iZCc7tFp9+hpPJELLATh0oY01zeG7nRgrmX/DDaPToEpwVYrC4fBlatnd8lRJoWXE5GFgAgzWtrQPzgcWM"
            + "wo6J/rWBEXzWPobNHvDJrrk27m19DpcVmO8sgLECU0/0VHka2acbL7bROU7bsGj3ntgoAlJ4lj0E5M8SE8EnEU+OqdVg7cGIUs8/"
            + "+BmczUSyL+1FIlLgkVwrYVOWmd7PDYgYFy0f0JdMbQlpUQYyGM/SS1RR7cHx0wADgmeHyF0dMu+TMAzTMXjCQp7/C+pWxQrakFG8"
            + "cauUUaVtDyWFMWT1ul2qmidCcKk9MZy+pyABn9CULDv4Hg4zvk05jNORbIzBrUttZ1nsUgmaGL64gHIlU/MT8Vjqpw3URLZcy0mw"
            + "AfHIyqDBWC1A17/bAW7UgghYk1UBUtUM0xcudOt4d0gxnLx2gP5Zc54ES2w2++6lFEIx5ycpEdsIljSAPbuev+rq8orq/NeeYxnX"
            + "ra6TKL6/X/PWdbZEB30BVdLYbyL1UM7iaDIxJTAjBgkqhkiG9w0BCRUxFgQUGUt65WREdAbDXxh1cHSNdQ2xvIAwMTAhMAkGBSsO"
            + "AwIaBQAEFKZWm3V6PXmh5sziatwdcCdrG3EuBAj/x1GgFZtxMgICCAA=";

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
            Directory.CreateDirectory(P("keys"));
            File.WriteAllBytes(P("keys/own.pfx"), System.Convert.FromBase64String(ArjTestPfx));
            RCSignaConf conf = new RCSignaConf(1, "arj");
            conf.set_init_3p(P("keys"), P("keys"), "");
            conf.save_to_db(fx.Db);
            RCSignaContact fns = new RCSignaContact(1, "fns", 1L);
            fns.set_cert("CN=ARJ Test");
            fns.save_to_db(fx.Db);
            string day = System.DateTime.Now.ToString("yyyyMMdd");
            Put("in/BZ1_RPO19999999_1111" + day + "_000001.xml", "<a/>");
            Put("in/BZ1_RPO19999999_1111" + day + "_000002.xml", "<b/>");
            Directory.CreateDirectory(P("out"));
            SaveRule(Op("FNS440_OUT", M("in\\*.xml"), M("out\\<RES_NAME>.<RES_EXT>"), fns.get_strcode(), "4525000"));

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
