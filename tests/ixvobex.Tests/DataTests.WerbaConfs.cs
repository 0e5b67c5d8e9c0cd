/*
 * Tests for Verba configuration data. One test saves a configuration through one RCfData and reads
 * it back through another on the same connection, checking that the name and series come back
 * unchanged. The other builds an RCfDataChecker from in-memory lists and checks how the name and
 * series checks treat values already in use.
 */
using ixvobex;
using Xunit;

namespace ixvobex.Tests
{
    public partial class DataTests
    {
        [Fact]
        public void WerbaConf_NameWithQuotesAndAmpersand_ReloadsAsSaved()
        {
            // The quotes and ampersand are characters that a quoting or escaping step on the way
            // to the database could alter, so an exact match on reload shows they come back
            // unchanged.
            const string name = "ООО \"Банк & партнёры\"";
            PsDb c = Connect();
            try
            {
                // saved as the settings window saves a new configuration (CFormWerba add_conf)
                RCfData fd = new RCfData();
                fd.begin_db_work(c);
                fd.try_full_reload(true);
                RCWerbaConf wc = new RCWerbaConf(901, name);
                wc.set_ser_name("0145");
                wc.set_path_2_base("C:\\verba\\base");
                wc.set_path_2_secret("A:\\");
                fd.save_wconf(wc);
                fd.end_db_work();

                // A second RCfData, so the assertions read what the database holds and not the
                // object just saved.
                RCfData fd2 = new RCfData();
                fd2.begin_db_work(c);
                fd2.try_full_reload(false);
                RCWerbaConf got = fd2.get_wconf_by_id(901);
                Assert.NotNull(got);
                Assert.Equal(name, got.get_name());
                Assert.Equal("0145", got.get_ser_number_st());
                fd2.delete_w_conf(got);
                fd2.end_db_work();
            }
            finally
            {
                c.disconnect();
            }
        }

        /// <summary>
        /// The checks the Verba edit dialogs run (RCfData.create_checker). -1, the default, is no
        /// record's id, so a name or series already in use is refused.
        /// </summary>
        [Fact]
        public void WerbaChecks_WithNoRecordToSkip_RefuseANameOrSeriesInUse()
        {
            RCWerbaConf wc = new RCWerbaConf(7, "ЦБ");
            wc.set_ser_name("014512");
            RCfDataChecker checker = new RCfDataChecker(null, null, new[] { new RCWerbaContact(9, "Банк", 7) },
                new[] { wc }, null, null);

            Assert.False(checker.check_wcontact_name("Банк"));
            Assert.False(checker.check_wconf_serie_name("ЦБ"));
            Assert.False(checker.check_wconf_serie_number("014512", -1));
            // Passing the contact's own id, 9, skips that record, so a contact being edited keeps
            // its own name.
            Assert.True(checker.check_wcontact_name("Банк", 9));
        }
    }
}
