/*
 * Checks that the AZV outgoing enumerator lists a BVS letter before its BVD attachments, and the
 * attachments in number order rather than name order.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace ixvobex.Tests
{
    public partial class RuleEngineTests
    {
        [Fact]
        public void AzvOut_BvsWithTenBvdFiles_ListsThemInNumberOrder()
        {
            // a BVS letter with ten BVD attachments, numbered 1 to 10
            Put("in/BVS_X_1.xml", "s");
            for (int i = 1; i <= 10; i++)
            {
                Put("in/BVD_X_1_" + i + ".xml", "d" + i);
            }

            string[] found;
            new CbAzvOutFileEnumerator(false).enum_files_by_mask(out found, M("in/*.xml"), null, false);

            // A plain string sort would give 1, 10, 2; the expected list runs 1 to 10, after the
            // BVS file.
            Assert.Equal(new[] { "BVS_X_1.xml" }.Concat(Enumerable.Range(1, 10).Select(i => "BVD_X_1_" + i + ".xml")),
                found.Select(Path.GetFileName));
        }
    }
}
