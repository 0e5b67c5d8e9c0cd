/*
 * Runs one IESr2 protocol carrying an embedded ZKZ through the AZV incoming path against the test
 * database, then passes the connection, the receipts folder and the resulting documents to a check
 * delegate. A temporary folder with cache and kvit subfolders is built. The factory's static
 * receipts path is pointed at kvit, and the save flag is stored as the AZV config before
 * processing. The finally block undoes each of these steps, so later tests start from the same
 * state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace ixvobex.Tests
{
    public partial class DataTests
    {
        /// <summary>
        /// AZV incoming (DocCbAzvDbFactory.ProcessIncomingEsDoc, as CbAzvInContext.process_es_in
        /// calls it): an IESr2 protocol with a ZKZ of request ZBR_REQ1 embedded, with "Сохранять ZKZ"
        /// as given; check gets the connection, the receipts folder and the documents.
        /// </summary>
        private void AzvInIesr2WithEmbeddedZkz(bool save_kvit_zkz, Action<PsDb, string, List<cb_azv.CbAzvReq>> check)
        {
            string dir = Path.Combine(Path.GetTempPath(), "azv_in_" + Guid.NewGuid().ToString("N"));
            string kvit = Path.Combine(dir, "kvit");
            Directory.CreateDirectory(Path.Combine(dir, "cache"));
            Directory.CreateDirectory(kvit);
            // The receipts path is static, so it is saved here and restored in finally; otherwise
            // later tests would keep writing into a folder that has been deleted.
            string saved_kvit = cb_azv.DocCbAzvDbFactory.dir_azv_in_kvit_path;
            PsDb c = Connect();
            try
            {
                cb_azv.RCAzvConfig conf = new cb_azv.RCAzvConfig();
                conf.save_kvit_zkz = save_kvit_zkz;
                new RCLocalDbConfig(c).set_new_azv_config(conf);
                cb_azv.DocCbAzvDbFactory.dir_azv_in_kvit_path = kvit;
                string zkz = "<?xml version=\"1.0\" encoding=\"utf-8\"?><Файл><РезультатыПроверки ИмяФайлаЗапроса=\"ZBR_REQ1.xml\"/></Файл>";
                string ies = Path.Combine(dir, "cache", "IESR2PROTOCOL_1.xml");
                // The ZKZ is carried as Base64 of its UTF-8 bytes in the Message attribute of the
                // protocol's Result element.
                File.WriteAllText(ies, "<?xml version=\"1.0\" encoding=\"utf-8\"?><IESr2><ControlProtocol><Result Code=\"1\" Message=\"" +
                    Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(zkz)) + "\"/></ControlProtocol></IESr2>");

                string err;
                List<cb_azv.CbAzvReq> docs;
                // err becomes the assertion message, so a failed run reports the factory's own
                // error text.
                Assert.True(new cb_azv.DocCbAzvDbFactory(c, false).ProcessIncomingEsDoc(ies, null, 0, out err, "", DateTime.MinValue, "", out docs, ""), err);
                check(c, kvit, docs);
            }
            finally
            {
                cb_azv.DocCbAzvDbFactory.dir_azv_in_kvit_path = saved_kvit;
                // This clears every row of s_azv_files, not just the rows this run added.
                c.do_command_query("DELETE FROM s_azv_files", true, true);
                c.disconnect();
                Directory.Delete(dir, true);
            }
        }

        /// <summary>With "Сохранять ZKZ" on, the embedded ZKZ is copied and registered with the copy's own path.</summary>
        [Fact]
        public void AzvIn_EmbeddedZkzCopied_StoresThePathOfTheCopy()
        {
            AzvInIesr2WithEmbeddedZkz(true, (c, kvit, docs) =>
            {
                // docs[1] is the embedded ZKZ, and its copy is looked up by that short name inside
                // kvit.
                string copy = Path.Combine(kvit, docs[1].get_short_f_name);
                Assert.True(File.Exists(copy));
                Npgsql.NpgsqlDataReader rd;
                c.do_exec_query("SELECT abs_actual_path FROM s_azv_files WHERE f_short_name = '" + docs[1].get_short_f_name + "'", out rd);
                Assert.True(rd.Read());
                string stored = rd["abs_actual_path"] as string;
                rd.Close();
                Assert.Equal(copy, stored);
            });
        }
    }
}
