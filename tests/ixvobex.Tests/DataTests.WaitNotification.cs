/*
 * Checks that a wait-notification watching a directory reacts to a file matching its mask by
 * mailing a body built from its template. It uses a throwaway temp directory and the
 * SmtpOneMessage listener. The mail text keeps the found file's name and today's date.
 */
using System;
using System.Collections.Generic;
using System.IO;
using ixvobex;
using Xunit;

namespace ixvobex.Tests
{
    public partial class DataTests
    {
        [Fact]
        public void WaitNotification_FileAppeared_MailTextKeepsTheFileName()
        {
            string dir = Path.Combine(Path.GetTempPath(), "ixv_we_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, "summary_address.txt"), "x");
            SmtpOneMessage smtp_srv = new SmtpOneMessage("файл появился");
            try
            {
                RCSmtpNoterConfig smtp = smtp_srv.Config("duty@bank.test");
                // The pattern is Windows style: directory, a backslash, then *.txt.
                // summary_address.txt is the one file written above, so it is the only match.
                cb_workflow.RCWeNotifyOther_CheckFileDir we = new cb_workflow.RCWeNotifyOther_CheckFileDir("появление файла", 1);
                we.search_file_path_mask = dir + "\\*.txt";
                we.user_body_text = "Получен файл <RES_NAME><RES_EXT> (<dd.MM.yyyy>)";
                we.to_subj = "файл появился";

                // one pass of RCNotifierTr.check_we_events
                TrGlobal.ebuffer = new RCEventBuffer();
                // One inspection pass runs with a null first argument. Only the SMTP settings
                // pointing at the local listener are supplied.
                we.inspect(null, smtp);

                Assert.True(smtp_srv.Wait(15000), "no message reached the SMTP listener");
                // The pass consumes the found file, so after it the file no longer exists in the
                // watched directory.
                Assert.False(File.Exists(Path.Combine(dir, "summary_address.txt")));
                REvent sent = TakeBufferedEvents().Find(e => e.get_long_message().Contains(" c текстом:"));
                // <RES_NAME><RES_EXT> becomes summary_address.txt and <dd.MM.yyyy> becomes today's
                // date, so the logged text ends with the filled template line.
                Assert.EndsWith("c текстом:\r\nПолучен файл summary_address.txt (" + DateTime.Now.ToString("dd.MM.yyyy") + ")", sent.get_long_message());
            }
            finally
            {
                smtp_srv.Stop();
                Directory.Delete(dir, true);
            }
        }
    }
}
