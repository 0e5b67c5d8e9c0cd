using System.IO;
using System.Linq;
using Xunit;

namespace ixvobex.Tests
{
    /// <summary>
    /// Steps that fail on one file in a rule without file backup: the rule stops with an error and
    /// keeps the inputs in their folder.
    /// </summary>
    public partial class RuleEngineTests
    {
        // as the rule editor saves the rule with its file backup turned off
        private void SaveWithoutBackup(RCRule rule)
        {
            rule.set_use_file_backup(false);
            RCfData fd = new RCfData();
            fd.begin_db_work(fx.Db, 0);
            try
            {
                fd.try_full_reload(false);
                fd.save_rule(rule);
            }
            finally
            {
                fd.end_db_work();
            }
        }

        [Fact]
        public void Funarj_ArchiveThatFailsToUnpack_StopsTheRuleAndKeepsIt()
        {
            Zip("in/a.zip", "one.xml");
            // an archive cut off in its first entry, as a transfer that broke off leaves it
            Zip("in/b.zip", "two.txt");
            File.WriteAllBytes(P("in/b.zip"), File.ReadAllBytes(P("in/b.zip")).Take(40).ToArray());
            SaveWithoutBackup(SaveRule(Op("FUNARJ", M("in\\*.zip"), M("out\\<RES_NAME>.<RES_EXT>"))));

            RCWorkContext work = RunInRules();

            Assert.Equal(RCWorkContext.ELastRuleEndRes.LAST_RULE_RES_WAS_ERROR, work.get_last_rule_end_res());
            Assert.True(File.Exists(P("in/b.zip")));
        }

        [Fact]
        public void FSign_KeyOfNoContact_StopsTheRuleAndKeepsTheFile()
        {
            Put("in/a.txt", "report");
            SaveWithoutBackup(SaveRule(Op("FSIGN", M("in\\*.txt"), M("out\\<RES_NAME>.<RES_EXT>"), "no_such_key")));

            RCWorkContext work = RunInRules();

            Assert.Equal(RCWorkContext.ELastRuleEndRes.LAST_RULE_RES_WAS_ERROR, work.get_last_rule_end_res());
            Assert.True(File.Exists(P("in/a.txt")));
        }

        [Fact]
        public void Gunzip_FileThatFailsToUnpack_StopsTheRuleBeforeTheNextStep()
        {
            Put("in/a.gz", "not a gzip stream");
            Put("in/b.txt", "b");
            SaveWithoutBackup(SaveRule(Op("GZIP_UNPACK", M("in\\*.gz"), M("out\\<RES_NAME>")),
                                       Op("FCOPY", M("in\\*.txt"), M("copy\\<RES_NAME>.<RES_EXT>"), "", "")));

            RCWorkContext work = RunInRules();

            Assert.Equal(RCWorkContext.ELastRuleEndRes.LAST_RULE_RES_WAS_ERROR, work.get_last_rule_end_res());
            Assert.True(File.Exists(P("in/a.gz")));
            Assert.False(Directory.Exists(P("copy")));
        }
    }
}
