using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace ixvobex.Tests
{
    public partial class DataTests
    {
        /// <summary>
        /// AZV incoming (DocCbAzvDbFactory.ProcessIncomingEsDoc): the ZKZ embedded in an IESr2
        /// protocol is copied to the receipts folder and registered with the copy's own path.
        /// </summary>
        [Fact]
        public void AzvIn_EmbeddedZkzCopied_StoresThePathOfTheCopy()
        {
            string dir = Path.Combine(Path.GetTempPath(), "azv_in_" + Guid.NewGuid().ToString("N"));
            string kvit = Path.Combine(dir, "kvit");
            Directory.CreateDirectory(Path.Combine(dir, "cache"));
            Directory.CreateDirectory(kvit);
            string saved_kvit = cb_azv.DocCbAzvDbFactory.dir_azv_in_kvit_path;
            PsDb c = Connect();
            try
            {
                new RCLocalDbConfig(c).set_new_azv_config(new cb_azv.RCAzvConfig());
                cb_azv.DocCbAzvDbFactory.dir_azv_in_kvit_path = kvit;
                string zkz = "<?xml version=\"1.0\" encoding=\"utf-8\"?><Файл><РезультатыПроверки ИмяФайлаЗапроса=\"ZBR_REQ2.xml\"/></Файл>";
                string ies = Path.Combine(dir, "cache", "IESR2PROTOCOL_2.xml");
                File.WriteAllText(ies, "<?xml version=\"1.0\" encoding=\"utf-8\"?><IESr2><ControlProtocol><Result Code=\"1\" Message=\"" +
                    Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(zkz)) + "\"/></ControlProtocol></IESr2>");

                string err;
                List<cb_azv.CbAzvReq> docs;
                Assert.True(new cb_azv.DocCbAzvDbFactory(c, false).ProcessIncomingEsDoc(ies, null, 0, out err, "", DateTime.MinValue, "", out docs, ""), err);

                string copy = Path.Combine(kvit, docs[1].get_short_f_name);
                Assert.True(File.Exists(copy));
                Npgsql.NpgsqlDataReader rd;
                c.do_exec_query("SELECT abs_actual_path FROM s_azv_files WHERE f_short_name = '" + docs[1].get_short_f_name + "'", out rd);
                Assert.True(rd.Read());
                string stored = rd["abs_actual_path"] as string;
                rd.Close();
                Assert.Equal(copy, stored);
            }
            finally
            {
                cb_azv.DocCbAzvDbFactory.dir_azv_in_kvit_path = saved_kvit;
                c.do_command_query("DELETE FROM s_azv_files", true, true);
                c.disconnect();
                Directory.Delete(dir, true);
            }
        }
    }
}
