/*
 * Checks that FDECRYPT, given a recipient with no contact, leaves the input's content in the
 * backup folder.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace ixvobex.Tests
{
    public partial class RuleEngineTests
    {
        [Fact]
        public void FDecrypt_RecipientWithoutContact_KeepsTheInputInTheBackupFolder()
        {
            // The random tag gives each run's input a fresh name, so the backup lookup matches one
            // file.
            string tag = Guid.NewGuid().ToString("N").Substring(0, 8);
            Put("in/a" + tag + ".enc", "sealed");
            SaveRule(Op("FDECRYPT", M("in\\*.enc"), M("out\\<RES_NAME>.txt"), "NOBODY"));

            RunInRules();

            Assert.Equal("sealed", File.ReadAllText(Backups("a" + tag + ".enc").Single()));
        }
    }
}
