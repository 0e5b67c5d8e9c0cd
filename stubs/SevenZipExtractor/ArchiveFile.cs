// Stand-in for the outside library SevenZipExtractor (not served): see README, "Stand-ins".
// Only what CRMyArj calls: archives are read with the served package SharpCompress (zip, 7z, rar,
// tar, gzip through its archive API; arj, arc, ace through its forward-only reader), and a cabinet
// (SevenZipFormat.Cab) with Debian's cabextract. Folder entries are left out.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using SharpCompress.Archives;
using SharpCompress.Readers;

namespace SevenZipExtractor
{
    public enum SevenZipFormat
    {
        Zip,
        Cab
    }

    public class Entry
    {
        private readonly IArchiveEntry archive_entry;
        private readonly byte[] data;

        internal Entry(string file_name, IArchiveEntry entry, byte[] entry_data)
        {
            FileName = file_name;
            archive_entry = entry;
            data = entry_data;
        }

        public string FileName { get; private set; }

        /// <summary>
        /// Writes the unpacked entry into the stream.
        /// </summary>
        public void Extract(Stream stream)
        {
            if (archive_entry != null)
            {
                using (Stream s = archive_entry.OpenEntryStream())
                {
                    s.CopyTo(stream);
                }
            }
            else
            {
                stream.Write(data, 0, data.Length);
            }
        }
    }

    public class ArchiveFile : IDisposable
    {
        private IArchive archive;
        private bool loaded;

        public IList<Entry> Entries { get; private set; }

        /// <summary>
        /// Opens an archive of any type SharpCompress recognises. An unrecognised file gives an
        /// object with no entries, and is_archive_loaded() returns false.
        /// </summary>
        public ArchiveFile(string archiveFilePath)
        {
            open_any(archiveFilePath);
        }

        /// <summary>
        /// Opens an archive of the given format. A cabinet is unpacked by cabextract; any other
        /// format is recognised by its content, as the one-argument constructor does.
        /// </summary>
        public ArchiveFile(string archiveFilePath, SevenZipFormat format)
        {
            if (format == SevenZipFormat.Cab)
            {
                open_cab(archiveFilePath);
            }
            else
            {
                open_any(archiveFilePath);
            }
        }

        private void open_any(string archiveFilePath)
        {
            Entries = new List<Entry>();
            try
            {
                archive = ArchiveFactory.OpenArchive(archiveFilePath);
            }
            catch (SharpCompress.Common.ArchiveOperationException)
            {
                // not a random-access format: the forward-only reader below may still know it
            }
            if (archive != null)
            {
                foreach (IArchiveEntry e in archive.Entries)
                {
                    if (!e.IsDirectory)
                    {
                        Entries.Add(new Entry(e.Key, e, null));
                    }
                }
                loaded = true;
                return;
            }
            using (FileStream fs = File.OpenRead(archiveFilePath))
            {
                IReader reader;
                try
                {
                    reader = ReaderFactory.OpenReader(fs);
                }
                catch (SharpCompress.Common.InvalidFormatException)
                {
                    return;
                }
                using (reader)
                {
                    while (reader.MoveToNextEntry())
                    {
                        if (!reader.Entry.IsDirectory)
                        {
                            MemoryStream ms = new MemoryStream();
                            reader.WriteEntryTo(ms);
                            Entries.Add(new Entry(reader.Entry.Key, null, ms.ToArray()));
                        }
                    }
                }
            }
            loaded = true;
        }

        /// <summary>
        /// Unpacks a cabinet with cabextract into a temporary folder, reads every file into memory
        /// and removes the folder. A file cabextract refuses leaves no entries.
        /// </summary>
        private void open_cab(string archiveFilePath)
        {
            Entries = new List<Entry>();
            string tmp_dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(tmp_dir);
            try
            {
                ProcessStartInfo psi = new ProcessStartInfo("cabextract", "-q -d \"" + tmp_dir + "\" \"" + Path.GetFullPath(archiveFilePath) + "\"");
                psi.UseShellExecute = false;
                psi.RedirectStandardError = true;
                using (Process pr = Process.Start(psi))
                {
                    pr.StandardError.ReadToEnd();
                    pr.WaitForExit();
                    if (pr.ExitCode != 0)
                    {
                        return;
                    }
                }
                List<string> files = new List<string>(Directory.GetFiles(tmp_dir, "*", SearchOption.AllDirectories));
                files.Sort(StringComparer.Ordinal);
                foreach (string f in files)
                {
                    Entries.Add(new Entry(f.Substring(tmp_dir.Length + 1), null, File.ReadAllBytes(f)));
                }
                loaded = true;
            }
            finally
            {
                Directory.Delete(tmp_dir, true);
            }
        }

        public bool is_archive_loaded()
        {
            return loaded;
        }

        public void Dispose()
        {
            if (archive != null)
            {
                archive.Dispose();
                archive = null;
            }
        }
    }
}
