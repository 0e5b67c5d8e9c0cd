/*
 * Drives the SoapHttpClient upload and the RestHttpClient quota and message queries against a
 * PortalStandIn on a local port, covering both successful calls and how each refusal is reported
 * through EsodResult. Each test gets its own portal with one registered account and its own
 * temporary folder; both are created in the constructor and removed in Dispose. Uploads go through
 * the send helper, which fails the test unless the upload succeeds, so later queries can rely on
 * the returned message GUID. The error codes checked here are -11 for an id refused before any
 * request, -12 for a failed REST request and -2 for a failed SOAP upload.
 */
using EsodHttpClient;
using EsodPortal;
using System;
using System.IO;
using Xunit;

namespace EsodHttpClient.Tests
{
    /// <summary>
    /// The jobs of EsodHttpClient as the program calls them (RCPifSenderTr, CFormWerba), against the
    /// portal stand-in from stubs/EsodPortal on 127.0.0.1 with a free port.
    /// </summary>
    public class EsodHttpClientTests : IDisposable
    {
        private const String Login = "pif_user";
        private const String Password = "pif_pwd";

        private readonly PortalStandIn portal;
        private readonly String folder;

        public EsodHttpClientTests()
        {
            // The two numbers come back through the REST quota call: GetQuota_CountsStoredFiles
            // expects TotalQuota 100 and MessageSize 20.
            portal = new PortalStandIn(100, 20);
            portal.AddAccount(Login, Password);
            portal.Start();

            // A fresh GUID in the folder name keeps each test's files apart from any other run.
            folder = Path.Combine(Path.GetTempPath(), "esod_tests_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
        }

        public void Dispose()
        {
            // The portal is stopped before the folder goes; the recursive delete also removes
            // every file makeFile wrote.
            portal.Stop();
            Directory.Delete(folder, true);
        }

        private String makeFile(String name, int size)
        {
            byte[] content = new byte[size];
            // Seeding with the size makes the content repeatable for a given size, so a failing
            // byte comparison can be reproduced.
            new Random(size).NextBytes(content);
            String path = Path.Combine(folder, name);
            File.WriteAllBytes(path, content);
            return path;
        }

        /// <summary>
        /// As RCPifSenderTr.send_new_files: the file goes up with an empty task name and the answer
        /// is the message GUID.
        /// </summary>
        private String send(String path, String password = Password)
        {
            SoapHttpClient http_client = new SoapHttpClient(portal.SoapUrl, Login, password);
            EsodResult rez;
            // The return value is the new message's GUID as text; the refused-login test shows it
            // is empty when the upload fails.
            String srez = http_client.sendMessage(path, "", out rez);
            // Putting message and messageEx into the assertion text shows the portal's reason when
            // an upload fails unexpectedly.
            Assert.True(rez.isOk(), rez.message + " " + rez.messageEx);
            return srez;
        }

        [Fact]
        public void SendMessage_StoresFileAndAnswersNewMessageId()
        {
            String path = makeFile("pif_report.xml", 5000);

            String srez = send(path);

            Guid guid;
            Assert.True(Guid.TryParse(srez, out guid));
            Assert.Equal(File.ReadAllBytes(path), portal.GetStoredFile(srez));
            // A second upload of the same file must get a different GUID, so identical content is
            // stored as a separate message.
            Assert.NotEqual(srez, send(path));
        }

        [Fact]
        public void GetQuota_CountsStoredFiles()
        {
            RestHttpClient cli = new RestHttpClient(portal.RestUrl, Login, Password);
            EsodResult res;

            Quota before = cli.getQuota(out res);
            Assert.True(res.isOk(), res.message + " " + res.messageEx);
            Assert.Equal(100, before.TotalQuota);
            Assert.Equal(20, before.MessageSize);
            // The portal is new for every test, so nothing has been used yet.
            Assert.Equal(0, before.UsedQuota);

            // Sizes straddle 1 MiB: the expected UsedQuota of 3 means the file one byte over 1 MiB
            // counts as 2 units and the exact 1 MiB file as 1, usage being rounded up per file.
            send(makeFile("a.xml", 1024 * 1024 + 1));
            send(makeFile("b.xml", 1024 * 1024));

            Quota after = cli.getQuota(out res);
            Assert.True(res.isOk(), res.message + " " + res.messageEx);
            Assert.Equal(3, after.UsedQuota);
            Assert.Equal(100, after.TotalQuota);
        }

        [Fact]
        public void GetMessageInfo_GivesSubmittedMessageWithReceipt()
        {
            String path = makeFile("pif_0001.xml", 3000);
            // Taken one second early so the later InRange check tolerates the gap between this
            // clock reading and the moment the portal stamps the receipt.
            DateTime sent = DateTime.UtcNow.AddSeconds(-1);
            String msg_guid = send(path);

            RestHttpClient http_client = new RestHttpClient(portal.RestUrl, Login, Password);
            EsodResult rez;
            Message msg = http_client.getMessageInfo(msg_guid, out rez);

            Assert.True(rez.isOk(), rez.message + " " + rez.messageEx);
            Assert.NotNull(msg);
            Assert.Equal(msg_guid, msg.Id);
            Assert.Equal("pif_0001.xml", msg.Title);
            Assert.Equal(3000, msg.TotalSize);
            Assert.Equal("", msg.TaskName);
            // The registration number is not chosen by the client; the test only requires that the
            // portal filled one in.
            Assert.False(String.IsNullOrEmpty(msg.RegNumber));
            Assert.Single(msg.Files);
            Assert.Equal("pif_0001.xml", msg.Files[0].Name);
            Assert.Equal(3000, msg.Files[0].Size);

            Assert.Single(msg.Receipts);
            Receipt r = msg.Receipts[0];
            Assert.False(String.IsNullOrEmpty(r.Id));
            // Right after upload the message already has exactly one receipt, whose status maps to
            // StatusKey.delivered.
            Assert.Equal(StatusKey.delivered, new EsodStatus(r.Status).getStatusKey());
            Assert.Equal("Загружено", EsodStatus.getDescription(r.Status));
            Assert.Equal("", r.Message);
            // ReceiveTime must come back as UTC; the next check converts both times to local so
            // they compare as instants even if StatusTime carries another Kind.
            Assert.Equal(DateTimeKind.Utc, r.ReceiveTime.Kind);
            Assert.InRange(r.ReceiveTime, sent, DateTime.UtcNow.AddSeconds(1));
            Assert.Equal(r.ReceiveTime.ToLocalTime(), r.StatusTime.ToLocalTime());
        }

        [Fact]
        public void GetMessageInfo_IdNotGuid_IsRefusedWithoutRequest()
        {
            RestHttpClient http_client = new RestHttpClient(portal.RestUrl, Login, Password);
            EsodResult rez;

            // RequestCount staying 0 proves the id is checked for GUID format on the client and
            // never sent.
            Message msg = http_client.getMessageInfo("not-a-guid", out rez);

            Assert.Null(msg);
            Assert.Equal(-11, rez.error);
            Assert.Equal("Идентификатор для проверки имеет неправильный формат", rez.message);
            Assert.Equal(0, portal.RequestCount);
        }

        [Fact]
        public void GetMessageInfo_UnknownId_IsNotFound()
        {
            RestHttpClient http_client = new RestHttpClient(portal.RestUrl, Login, Password);
            EsodResult rez;

            // A well-formed but unknown GUID does reach the portal, which answers 404; the HTTP
            // failure is reported as -12 with the status in the message.
            Message msg = http_client.getMessageInfo(Guid.NewGuid().ToString(), out rez);

            Assert.Null(msg);
            Assert.Equal(-12, rez.error);
            Assert.Equal("Ошибка выполнения запроса: 404 (NotFound)", rez.message);
        }

        [Fact]
        public void SendMessage_RefusedLogin_ReportsNetworkError()
        {
            String path = makeFile("pif_report.xml", 100);
            SoapHttpClient http_client = new SoapHttpClient(portal.SoapUrl, Login, "wrong");
            EsodResult rez;

            // The wrong password is refused with HTTP 401; the SOAP client reports that as -2 and
            // returns an empty string instead of a GUID.
            String srez = http_client.sendMessage(path, "", out rez);

            Assert.Equal("", srez);
            Assert.Equal(-2, rez.error);
            Assert.Contains("401", rez.message);

            // Asking with the right password afterwards shows the refused upload stored nothing.
            RestHttpClient cli = new RestHttpClient(portal.RestUrl, Login, Password);
            Assert.Equal(0, cli.getQuota(out rez).UsedQuota);
        }

        [Fact]
        public void GetQuota_RefusedLogin_ReportsAuthorization()
        {
            RestHttpClient cli = new RestHttpClient(portal.RestUrl, Login, "wrong");
            EsodResult res;

            // A 401 from the REST side yields null and a fixed authorization text rather than the
            // generic request-failure text.
            Quota quota = cli.getQuota(out res);

            Assert.Null(quota);
            Assert.False(res.isOk());
            Assert.Equal(-12, res.error);
            Assert.Equal("Неправильные параметры авторизации (Учетная запись или Пароль)", res.message);
        }

        [Fact]
        public void GetMessageInfo_RefusedLogin_ReportsAuthorization()
        {
            String msg_guid = send(makeFile("pif_report.xml", 100));
            // other_user has no account on the portal, so the query is refused for authorization
            // even though the message exists.
            RestHttpClient http_client = new RestHttpClient(portal.RestUrl, "other_user", Password);
            EsodResult rez;

            Message msg = http_client.getMessageInfo(msg_guid, out rez);

            Assert.Null(msg);
            Assert.Equal(-12, rez.error);
            Assert.Equal("Неправильные параметры авторизации (Учетная запись или Пароль)", rez.message);
        }
    }
}
