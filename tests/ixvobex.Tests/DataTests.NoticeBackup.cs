/*
 * Checks that backing up a source file to a backup folder that does not exist leaves the source in
 * place. Everything lives in one temporary folder removed in finally.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace ixvobex.Tests
{
    public partial class DataTests
    {
        [Fact]
        public void Notice4512_MoveToMissingBackupFolder_KeepsTheSources()
        {
            string dir = Path.Combine(Path.GetTempPath(), "ixv_bk_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            try
            {
                string src = Path.Combine(dir, "report.xml");
                File.WriteAllText(src, "report");
                RCNotifyFns4512 n = new RCNotifyFns4512("backup", 1, RCNotify4512Type.NOTIFY_FNS_4512_IN_ERR);
                // The backup folder is never created, so the move cannot complete.
                n.backup_dir = Path.Combine(dir, "missing");

                n.backup_files_list(new List<string> { src }, "reason", "", "", true);

                // The source file must survive the failed move.
                Assert.True(File.Exists(src));
            }
            finally
            {
                Directory.Delete(dir, true);
            }
        }
    }
}
