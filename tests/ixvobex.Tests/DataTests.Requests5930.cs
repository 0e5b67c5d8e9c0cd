/*
 * Generates a C100 request in a temporary folder and checks that both the file name and the root
 * element follow the type passed to the constructor.
 */
using System;
using System.IO;
using System.Xml;
using lkcb_workflow;
using Xunit;

namespace ixvobex.Tests
{
    public partial class DataTests
    {
        [Fact]
        public void Request5930_OfTypeC100_IsMadeAsC100()
        {
            string dir = Path.Combine(Path.GetTempPath(), "ixv_5930_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            try
            {
                // CForm5930Gen's "generate" with the type it was opened for
                RC5930Document doc = new RC5930Document(EDoc5930InternalType.DOC_TYPE_5930_C100);
                doc.set_author("1234567890");
                string f_path = doc.generate(dir);

                // The name starts with the tag name and then the author, in the order
                // get_ed_file_name builds it.
                Assert.StartsWith("C1001234567890", Path.GetFileName(f_path));
                XmlDocument xml = new XmlDocument();
                xml.Load(f_path);
                // LocalName drops the edo prefix.
                Assert.Equal("C100", xml.DocumentElement.LocalName);
            }
            finally
            {
                Directory.Delete(dir, true);
            }
        }
    }
}
