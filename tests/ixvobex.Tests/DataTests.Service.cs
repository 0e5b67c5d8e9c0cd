using System;
using System.IO;
using System.Xml;
using ixvobex;
using Xunit;

namespace ixvobex.Tests
{
    /// <summary>
    /// The service's own data: its settings file, the database clean request it carries out, and the
    /// stored PIN of a crypto contact.
    /// </summary>
    public partial class DataTests
    {
        [Fact]
        public void ServiceSettings_ShippedFileGivesLocalDbWithItsPassword()
        {
            // the shipped file, read as TrGlobal.load_local_config_srv reads it
            string err;
            RCLocalServConfig lcs = new RCLocalServConfig(Path.Combine(db.ExeDir, "rcoll_serv_conf.xml"), out err);
            Assert.Equal("", err);
            RPsDbConfig sc = lcs.get_db_config();
            Assert.True(sc.is_valid());
            Assert.Equal("Server=127.0.0.1; Port=5432; User Id=backend; Password=backend; Database=ixvobex", sc.get_connection_string(false));
        }

        /// <summary>
        /// The settings window's 311-П and 440-П buttons and CForm4512ExSettings each queue an
        /// RCUserReqDbEsClear with their range; the service's RCDbCleaner deletes the rows of that
        /// range (both days included) and keeps the others.
        /// </summary>
        [Fact]
        public void DbCleanRequest_DeletesTheRowsOfItsPeriodOnly()
        {
            DateTime d0 = new DateTime(2025, 1, 1), d1 = new DateTime(2025, 1, 31);
            string[] dates = { "2024-12-31 23:00", "2025-01-01 00:00", "2025-01-31 23:00", "2025-02-01 00:00" };
            PsDb c = Connect();
            try
            {
                TakeBufferedEvents();
                int id = 9000;
                foreach (string dt in dates)
                {
                    foreach (int vol in new[] { (int)EFnsVolumeType.FNS_VOLUME_311, (int)EFnsVolumeType.FNS_VOLUME_440 })
                        c.do_command_query("INSERT INTO s_fns_files(file_id, dt_create, f_short_name, io_type, volume_id) VALUES (" +
                            (++id) + ", '" + dt + "', 'f" + id + ".xml', B'1', " + vol + ")");
                    // a 4512 document with its signature sub-file
                    int head = ++id;
                    c.do_command_query("INSERT INTO s_4512_files(file_id, f_short_name, f_path, f_size, io_type, doc_internal_type, _fname_hash32, doc_date, dt_create) VALUES (" +
                        head + ", 'd" + head + ".xml', 'd', 1, 1, 1, 0, '" + dt + "', '" + dt + "')");
                    c.do_command_query("INSERT INTO s_4512_files(file_id, f_short_name, f_path, f_size, io_type, doc_internal_type, _fname_hash32, doc_date, dt_create, is_sub_file, ems_root_id) VALUES (" +
                        (++id) + ", 'd" + head + ".sig', 'd', 1, 1, 1, 0, '" + dt + "', '" + dt + "', true, " + head + ")");
                }

                RCDbCleaner cleaner = new RCDbCleaner();
                RCUserReqDbEsClear[] reqs =
                {
                    new RCUserReqDbEsClear(d0, d1, DateTime.MinValue, DateTime.MinValue, DateTime.MinValue, DateTime.MinValue, DateTime.MinValue, DateTime.MinValue, DateTime.MinValue, DateTime.MinValue),
                    new RCUserReqDbEsClear(DateTime.MinValue, DateTime.MinValue, d0, d1, DateTime.MinValue, DateTime.MinValue, DateTime.MinValue, DateTime.MinValue, DateTime.MinValue, DateTime.MinValue),
                    new RCUserReqDbEsClear(DateTime.MinValue, DateTime.MinValue, DateTime.MinValue, DateTime.MinValue, DateTime.MinValue, DateTime.MinValue, d0, d1, DateTime.MinValue, DateTime.MinValue),
                };
                foreach (RCUserReqDbEsClear rp in reqs)
                {
                    new RCUserReq("Удалить данные из БД", rp).save_db(c);
                    // the worker's rounds: the first deletes, the next finds nothing and reports
                    cleaner.run_iter(c, 5000);
                    cleaner.run_iter(c, 5000);
                }

                Assert.Equal(4L, c.do_scalar_query("SELECT COUNT(*) FROM s_fns_files WHERE dt_create < '2025-01-01' OR dt_create >= '2025-02-01'"));
                Assert.Equal(0L, c.do_scalar_query("SELECT COUNT(*) FROM s_fns_files WHERE dt_create >= '2025-01-01' AND dt_create < '2025-02-01'"));
                string done = string.Join("|", TakeBufferedEvents().FindAll(e => e.get_short_message() == "Удаление данных из БД завершено").ConvertAll(e => e.get_long_message()));
                Assert.Equal("Удаление данных из БД завершено, удалено записей ЭС - 2|Удаление данных из БД завершено, удалено записей ЭС - 2|" +
                    "Удаление данных из БД завершено, удалено записей ЭС - 2", done);
                Assert.Equal(4L, c.do_scalar_query("SELECT COUNT(*) FROM s_4512_files WHERE dt_create < '2025-01-01' OR dt_create >= '2025-02-01'"));
                Assert.Equal(0L, c.do_scalar_query("SELECT COUNT(*) FROM s_4512_files WHERE dt_create >= '2025-01-01' AND dt_create < '2025-02-01'"));
            }
            finally
            {
                c.do_command_query("DELETE FROM s_fns_files WHERE file_id > 9000");
                c.do_command_query("DELETE FROM s_4512_files WHERE file_id > 9000");
                c.disconnect();
            }
        }

        /// <summary>
        /// The contact dialog's OK stores the typed PIN with set_raw_pin; the contact's XML (kept in
        /// s_wcontacts, exported and imported the same way) brings it back to get_pin_raw, which
        /// fills the dialog on reopening.
        /// </summary>
        [Fact]
        public void CryptoContact_PinSavedByTheDialog_ComesBackFromItsXml()
        {
            RCCryptoContact cc = Reimport(ContactNode(7, "Иванов И.И."));
            cc.set_raw_pin("12 ПИН-код");
            RCCryptoContact back = Reimport(cc);
            Assert.Equal("12 ПИН-код", back.get_pin_raw());
            Assert.Equal("Иванов И.И.", back.get_name());

            back.set_raw_pin("");
            Assert.Equal("", Reimport(back).get_pin_raw());
        }

        private static RCCryptoContact Reimport(RCCryptoContact cc)
        {
            return Reimport(cc.export_out(new XmlDocument()));
        }

        private static RCCryptoContact Reimport(XmlElement el)
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(el.OuterXml);
            return new RCCryptoContact(doc.DocumentElement);
        }

        /// <summary>
        /// A contact as the settings export writes it (RCCryptoContact.export_out), no PIN yet.
        /// </summary>
        private static XmlElement ContactNode(int id, string name)
        {
            string inner = "<RCCryptoContact id=\"" + id + "\" name=\"" + name + "\" sName=\"" + sql_utils.str_to_b64(name) +
                "\" sThmbPrint=\"" + sql_utils.str_to_b64("A1B2C3") + "\" sIssuer=\"\" sOrg=\"\" sValidTo=\"\">\r\n<SignMode>0</SignMode></RCCryptoContact>";
            XmlDocument doc = new XmlDocument();
            XmlElement el = doc.CreateElement(RCCryptoContact.xml_class_name);
            el.SetAttribute("id", id.ToString());
            el.SetAttribute("wconf_id", "3");
            el.InnerXml = "<name>" + sql_utils.SQLStrTob64(name, true) + "</name><xml_val>" + sql_utils.SQLStrTob64(inner, true) + "</xml_val>";
            return el;
        }
    }
}
