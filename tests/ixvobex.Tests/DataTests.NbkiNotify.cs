/*
 * Checks that an NBKI outgoing-error notification whose folder filter is "*" is sent by email. A
 * one-message SMTP listener waits for the expected subject and is stopped in finally.
 */
using System.Collections.Generic;
using ixvobex;
using nbki_workflow;
using Xunit;

namespace ixvobex.Tests
{
    public partial class DataTests
    {
        [Fact]
        public void NbkiErrorNotification_FolderFilterStar_IsSent()
        {
            SmtpOneMessage smtp_srv = new SmtpOneMessage("НБКИ: ошибки");
            try
            {
                RCSmtpNoterConfig smtp = smtp_srv.Config("duty@bank.test");
                RCNotifyNbki n = new RCNotifyNbki("ошибки НБКИ", 1, RCNotifyNbkiType.NOTIFY_NBKI_OUT_ERR);
                n.to_subj = "НБКИ: ошибки";
                // "*" in the settings: every folder
                n.source_dir_additional_filter = "*";

                // RCNbkiOutContext after a pass with errors
                TrGlobal.ebuffer = new RCEventBuffer();
                // The error list is empty, yet a message is still expected.
                n.send_on_out_proc_errors("C:\\nbki\\out", smtp, new List<REventRuleFileError>(), false);

                Assert.True(smtp_srv.Wait(15000), "no message reached the SMTP listener");
            }
            finally
            {
                smtp_srv.Stop();
            }
        }
    }
}
