using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using Xunit;

namespace ixvobex.Tests
{
    public partial class RuleEngineTests
    {
        /// <summary>
        /// The MPSO step (RCXmlOutDocument) puts its reports into one transport container with
        /// SaveToFile; a 0409055 report's attachment is written after each report of the part.
        /// </summary>
        [Fact]
        public void MpsoContainer_TwoReportsWithAnAttachment_AreSavedInOnePart()
        {
            string report = "<?xml version=\"1.0\" encoding=\"utf-8\"?>\r\n" +
                "<ОЭС КодФормы=\"0409055\" ОтчДата=\"2025-01-01\" УникИдОЭС=\"{0}\"><Составитель ВидОрг=\"1\" КодОрг=\"1234\"/></ОЭС>";
            Put("in/a.xml", string.Format(report, Guid.NewGuid()));
            Put("in/b.xml", string.Format(report, Guid.NewGuid()));
            Put("in/att.pdf", "attachment");
            Directory.CreateDirectory(P("out"));

            MpsoTk19 tk = new MpsoTk19("1234", "ТУ.45", DateTime.Now.ToString("s"), Guid.NewGuid().ToString(), "МПСО");
            tk.AddFile(P("in/a.xml"));
            tk.AddFile(P("in/b.xml"));
            List<MpsoDataBlock> blocks = new List<MpsoDataBlock> { new MpsoDataBlock(P("in/a.xml")), new MpsoDataBlock(P("in/b.xml")) };
            List<RepAttachment> atts = new List<RepAttachment> { new RepAttachment(P("in/att.pdf"), 10, P("in/att.pdf")) };
            List<string> files = new List<string>();

            tk.SaveToFile(P("out"), null, files, new List<DateTime>(), new List<string>(), blocks, atts);

            string part = Assert.Single(files);
            XmlDocument container = new XmlDocument();
            container.Load(part);
            // each report and, after it, the attachment
            Assert.Equal(4, container.GetElementsByTagName("ДанныеТК", "urn:cbr-ru:tk:v1.3").Count);
            Assert.False(File.Exists(P("in/att.pdf")));
        }

        /// <summary>
        /// The MPSO_TK_OUT and MPSO_DELTA_OUT steps add a report with its attachments (ИнфФайл) as
        /// their rules do. The container names an attachment by its file name alone, so two different
        /// files of one name can't both go in: the report is refused, not packed with one file's
        /// content twice.
        /// </summary>
        [Fact]
        public void MpsoReport_TwoAttachmentsOfOneNameFromDifferentFolders_IsRefused()
        {
            Directory.CreateDirectory(P("in/d1"));
            Directory.CreateDirectory(P("in/d2"));
            Put("in/d1/scan.pdf", "first");
            Put("in/d2/scan.pdf", "second!");
            Put("in/rep.xml", "<?xml version=\"1.0\" encoding=\"utf-8\"?>\r\n" +
                "<ОЭС КодФормы=\"0409055\" ОтчДата=\"2025-01-01\" УникИдОЭС=\"" + Guid.NewGuid() + "\">" +
                "<Составитель ВидОрг=\"1\" КодОрг=\"1234\"/>" +
                "<ИнфФайл ИмяФайла=\"d1/scan.pdf\" КолБайт=\"5\"/><ИнфФайл ИмяФайла=\"d2/scan.pdf\" КолБайт=\"7\"/></ОЭС>");
            RCXmlOutDocument.init_dirs(TrGlobal.StrExeDir); // as the worker (CRWorkerTr) does

            string err, okud;
            bool added = new RCXmlOutDocument(null).add_source_doc(P("in/rep.xml"), out err, out okud, fx.Db, true);

            Assert.False(added);
            Assert.Contains("scan.pdf", err);

            lkcb_workflow.CbMpsoDeltaOutContext delta = new lkcb_workflow.CbMpsoDeltaOutContext(fx.Db, TrGlobal.ProgDataAppDir, null);
            added = delta.add_source_doc(P("in/rep.xml"), out err, out okud, true);
            delta.clear_tmp_dirs();

            Assert.False(added);
            Assert.Contains("scan.pdf", err);
        }
    }
}
