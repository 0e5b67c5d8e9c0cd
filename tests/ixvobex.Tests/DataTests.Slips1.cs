using System;
using System.IO;
using System.Xml;
using Xunit;

namespace ixvobex.Tests
{
    public partial class DataTests
    {
        /// <summary>
        /// The service's settings file (rcoll_serv_conf.xml) may hold several database settings;
        /// the one marked is_active is read.
        /// </summary>
        [Fact]
        public void ServiceSettings_SecondOfTwoDbProperties_ActiveOneIsRead()
        {
            string f = Path.Combine(Path.GetTempPath(), "rcoll_serv_" + Guid.NewGuid().ToString("N") + ".xml");
            File.WriteAllText(f, "<?xml version=\"1.0\" encoding=\"utf-8\"?>\r\n<RCollServConfig>\r\n" +
                "<IxvoBexDbProperties is_active=\"false\"><DbName>old_db</DbName><DbHostAddr>10.0.0.1</DbHostAddr>" +
                "<RexServUser login=\"old\"><pwd></pwd></RexServUser></IxvoBexDbProperties>\r\n" +
                "<IxvoBexDbProperties is_active=\"true\"><DbName>ixvobex</DbName><DbHostAddr>127.0.0.1</DbHostAddr>" +
                "<DbPort>5432</DbPort><RexServUser login=\"backend\"><pwd></pwd></RexServUser></IxvoBexDbProperties>\r\n" +
                "</RCollServConfig>");
            try
            {
                string err;
                RPsDbConfig c = new RCLocalServConfig(f, out err).get_db_config();
                Assert.Equal("", err);
                Assert.Equal("ixvobex", c.db_str);
                Assert.Equal("backend", c.user_str);
                Assert.StartsWith("127.0.0.1", c.ip_str);
            }
            finally
            {
                File.Delete(f);
            }
        }

        /// <summary>
        /// The event of a deletion of several files with a reason (as RCFileRecoverer logs the
        /// removal of a rule's inputs): the count, the reason, then the names.
        /// </summary>
        [Fact]
        public void Events_DeletionOfSeveralFilesWithReason_Text()
        {
            TakeBufferedEvents();
            REventFileDel.REventFileDel_generate(new[] { "/in/a.txt", "/in/b.txt", "/in/c.txt" }, null, "(причина)");

            REvent e = TakeBufferedEvents().Find(x => x.get_short_message().StartsWith("Удалено"));
            Assert.Equal("Удалено 3 файлов, (причина)", e.get_short_message());
            Assert.Equal("Удалено 3 файлов, (причина):\r\n/in/a.txt\r\n/in/b.txt\r\n/in/c.txt", e.get_long_message());
        }

        /// <summary>
        /// AZV incoming (DocCbAzvDbFactory.ProcessIncomingEsDoc, as CbAzvInContext.process_es_in
        /// calls it): with "Сохранять ZKZ" off, an IESr2 protocol goes to the receipts folder
        /// and the ZKZ embedded in it does not; both are registered.
        /// </summary>
        [Fact]
        public void AzvIn_Iesr2WithEmbeddedZkz_ZkzNotCopiedWhenSwitchedOff()
        {
            string dir = Path.Combine(Path.GetTempPath(), "azv_in_" + Guid.NewGuid().ToString("N"));
            string kvit = Path.Combine(dir, "kvit");
            Directory.CreateDirectory(Path.Combine(dir, "cache"));
            Directory.CreateDirectory(kvit);
            string saved_kvit = cb_azv.DocCbAzvDbFactory.dir_azv_in_kvit_path;
            PsDb c = Connect();
            try
            {
                cb_azv.RCAzvConfig conf = new cb_azv.RCAzvConfig();
                conf.save_kvit_zkz = false;
                new RCLocalDbConfig(c).set_new_azv_config(conf);
                cb_azv.DocCbAzvDbFactory.dir_azv_in_kvit_path = kvit;
                string zkz = "<?xml version=\"1.0\" encoding=\"utf-8\"?><Файл><РезультатыПроверки ИмяФайлаЗапроса=\"ZBR_REQ1.xml\"/></Файл>";
                string ies = Path.Combine(dir, "cache", "IESR2PROTOCOL_1.xml");
                File.WriteAllText(ies, "<?xml version=\"1.0\" encoding=\"utf-8\"?><IESr2><ControlProtocol><Result Code=\"1\" Message=\"" +
                    Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(zkz)) + "\"/></ControlProtocol></IESr2>");

                string err;
                System.Collections.Generic.List<cb_azv.CbAzvReq> docs;
                Assert.True(new cb_azv.DocCbAzvDbFactory(c, false).ProcessIncomingEsDoc(ies, null, 0, out err, "", DateTime.MinValue, "", out docs, ""), err);

                Assert.Equal(2, docs.Count);
                Assert.StartsWith("ZKZ_ZBR_REQ1_", docs[1].get_short_f_name);
                Assert.Equal(new[] { "IESR2PROTOCOL_1.xml" }, Array.ConvertAll(Directory.GetFiles(kvit), Path.GetFileName));
                Assert.Equal(2, c.do_scalar_query("SELECT COUNT(*) FROM s_azv_files", true, true));
            }
            finally
            {
                cb_azv.DocCbAzvDbFactory.dir_azv_in_kvit_path = saved_kvit;
                c.disconnect();
                Directory.Delete(dir, true);
            }
        }

        /// <summary>
        /// The settings window's "generate C199" (CForm5930Gen): one root element edo:C199 in the
        /// 5930 namespace, with its attributes.
        /// </summary>
        [Fact]
        public void Doc5930_GenerateC199_WritesPrefixedRoot()
        {
            string dir = Path.Combine(Path.GetTempPath(), "gen5930_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            try
            {
                lkcb_workflow.RC5930Document doc = new lkcb_workflow.RC5930Document(lkcb_workflow.EDoc5930InternalType.DOC_TYPE_5930_C199);
                doc.set_author("1234567890");
                string f = doc.generate(dir);

                XmlDocument x = new XmlDocument();
                x.Load(f);
                Assert.Equal("edo:C199", x.DocumentElement.Name);
                Assert.Equal("urn:cbr-ru:edo:v2023.1.0", x.DocumentElement.NamespaceURI);
                Assert.Equal("1234567890", x.DocumentElement.GetAttribute("EDAuthor"));
                Assert.Equal(Path.GetFileName(f), x.DocumentElement.GetAttribute("EDFileName"));
            }
            finally
            {
                Directory.Delete(dir, true);
            }
        }
    }
}
