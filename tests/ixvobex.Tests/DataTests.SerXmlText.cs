using Xunit;

namespace ixvobex.Tests
{
    public partial class DataTests
    {
        /// <summary>
        /// A notification's saved values (RCSer, table s_note_values): a string with &lt; and &amp;
        /// is written by write_to_db and read back by the loading constructor.
        /// </summary>
        [Fact]
        public void NoteValues_StringWithAngleBracketAndAmpersand_ReadsBack()
        {
            const string val = "<a> & b";
            PsDb c = Connect();
            RCSer ser = new RCSer(7001);
            ser.set_val_str(val, "last_file");
            ser.set_val_int(42, "count");
            ser.write_to_db(c);

            RCSer back = new RCSer(c, 7001);
            c.disconnect();
            Assert.Equal(val, back.get_val_str("last_file"));
            Assert.Equal(42, back.get_val_int("count"));
        }
    }
}
