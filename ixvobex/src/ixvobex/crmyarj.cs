/*
 * Archive helpers built from two halves. Static methods pack files into zip (SharpZipLib), zst
 * (ZstdSharp, single file), cab (makecab.exe driven by a generated directive file) or arj, using
 * the external archiver whose path is arj_dir. Most report failure through a false result and
 * err_txt. UnarjFilesMultyVolume unpacks an arj volume set into a new folder. An instance opens an
 * existing archive for reading: zip files over 10,000,000 bytes stay open as a ZipArchive. Other
 * archives are fully extracted through SevenZipExtractor into memory streams at construction.
 * get_f_names, get_count and extract_file_by_num then read whichever store was filled, and dispose
 * releases the open zip.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Diagnostics;
using System.Linq;
using System.Security.AccessControl;
using ICSharpCode.SharpZipLib.Zip;

using SevenZipExtractor;
using ZstdSharp;

namespace ixvobex
{
    //класс для реализации функций архивации
    internal class CRMyArj
    {
        /// <summary>
        /// Extracted entry contents, parallel by index with f_names. Filled only when the archive
        /// was read through SevenZipExtractor.
        /// </summary>
        protected List<MemoryStream> mem_blocks = new List<MemoryStream>();
        protected List<String> f_names = new List<String>();
        /// <summary>
        /// Non-null only in large-zip mode. zip_arch_entry_names being non-null is the test the
        /// reading methods use to pick that mode.
        /// </summary>
        protected ZipArchive zip_arch = null;
        protected List<String> zip_arch_entry_names = null;
        /// <summary>
        /// Full path of the arj archiver executable. Its folder also hosts the temporary folders
        /// made by ArjFiles and UnarjFilesMultyVolume, so it must be set before either is used.
        /// </summary>
        public static String arj_dir = "";

        public static void set_arj_dir(String new_dir)
        {
            arj_dir = new_dir;
        }

        /// <summary>
        /// Writes each input as an entry named by its bare file name, reading every file fully into
        /// memory. The output must end in .zip, compared case-insensitively. No input path may
        /// equal the output path by exact string comparison.
        /// </summary>
        public static bool ZipFiles(List<String> input_files, String out_f, out String err_txt)
        {
            bool ret = false;
            err_txt = "";
            FileStream fs = null;
            ZipOutputStream zipStream = null;
            try
            {
                if (Path.GetExtension(out_f).ToLower() != ".zip")
                {
                    throw new Exception("Расширение выходного файла должно быть .zip!");
                }
                for (int i = 0; i < input_files.Count; i++)
                {
                    if (input_files[i] == out_f)
                    {
                        throw new Exception("Имя выходного файла не должно совпадать со входным");
                    }
                }
                if (File.Exists(out_f))
                {
                    File.Delete(out_f);
                }

                fs = new FileStream(out_f, FileMode.Create, FileAccess.Write, FileShare.None);
                zipStream = new ZipOutputStream(fs);
                for (int i = 0; i < input_files.Count; i++)
                {
                    ZipEntry zipEntry = new ZipEntry(Path.GetFileName(input_files[i]));
                    zipStream.PutNextEntry(zipEntry);
                    byte[] bf = File.ReadAllBytes(input_files[i]);
                    zipStream.Write(bf, 0, bf.Length);
                    zipStream.CloseEntry();
                }
                fs.Flush();
                fs = null;
                // Closing the zip stream finishes the archive and ends it as a valid zip file.
                zipStream.Close();
                zipStream = null;
                ret = true;
            }
            catch (Exception ex)
            {
                // On any failure, the partly written output file is deleted. Errors during this
                // cleanup are ignored, so err_txt keeps the original message.
                try
                {
                    if (fs != null)
                    {
                        fs.Flush();
                    }
                    if (zipStream != null)
                    {
                        zipStream.Close();
                    }
                    File.Delete(out_f);
                }
                catch (Exception)
                {
                }
                err_txt = ex.Message;
                ret = false;
            }
            return ret;
        }


        /// <summary>
        /// Compresses exactly one file; a count other than one fails with err_txt set. The output
        /// name must end in .zst, and an existing output is removed through file_utils before
        /// writing.
        /// </summary>
        public static bool ZstFiles(List<String> input_files, String out_f, out String err_txt)
        {
            bool ret = false;
            err_txt = "";
            try
            {
                if(input_files.Count != 1)
                {
                    throw new Exception("В zst не поддерживается архивация более 1 файла!");
                }

                if (Path.GetExtension(out_f).ToLower() != ".zst")
                {
                    throw new Exception("Расширение выходного файла должно быть .zst!");
                }

                for (int i = 0; i < input_files.Count; i++)
                {
                    if (input_files[i] == out_f)
                    {
                        throw new Exception("Имя выходного файла не должно совпадать со входным");
                    }
                }

                if (File.Exists(out_f))
                {
                    file_utils.waitable_del_file(out_f, 2);
                }

                FileStream instrm = File.OpenRead(input_files[0]);
                FileStream outstrm = File.OpenWrite(out_f);
                // Compression level 3. Disposing the compression stream at the end of the using
                // block writes out the remaining compressed data before outstrm is flushed and
                // closed.
                using (var decompressor = new CompressionStream(outstrm, 3, 0, true))
                {
                    instrm.CopyTo(decompressor);
                }
                instrm.Close();
                instrm.Dispose();
                outstrm.Flush();
                outstrm.Close();
                outstrm.Dispose();
                ret = true;
            }
            catch (Exception ex)
            {
                err_txt = ex.Message;
                ret = false;
            }
            return ret;
        }



        /// <summary>
        /// Builds a cabinet through makecab.exe inside a fresh folder under ProgDataAppDir\CAB
        /// named by a new file guid. That folder is created before the try, so failing to create it
        /// reaches the caller as an exception rather than through err_txt.
        /// </summary>
        public static bool CabFiles(List<String> input_files, String out_f, out String err_txt)
        {
            bool ret = false;
            err_txt = "";
            string str_guid = base_utils.create_file_guid();
            string tmp_dir = TrGlobal.ProgDataAppDir + "\\CAB\\" + str_guid;
            bool tmp_dir_cr = false;
            if (!Directory.Exists(tmp_dir))
            {
                Directory.CreateDirectory(tmp_dir);
            }
            if (!Directory.Exists(tmp_dir))
            {
                throw new SystemException("Не удалось инициализировать папку \"" + tmp_dir + "\"");
            }
            tmp_dir_cr = true;
            try
            {
                // For a guid starting "1a2b3c4d", the cabinet is res1a2b3c4d.cab and the directive
                // file is 1a2b3c4d.ddf, both in the temporary folder.
                string out_cab_short_name = "res" + str_guid.Substring(0, 8) + ".cab";
                string out_cab_name = tmp_dir + "\\" + out_cab_short_name;
                string ddf_cab_name = tmp_dir + "\\" + str_guid.Substring(0, 8) + ".ddf";
                string ddf_txt = "; ***MakeCAB Directive file;\r\n" +
                                 ".OPTION EXPLICIT\r\n" +
                                 ".Set CabinetNameTemplate = \"" + out_cab_short_name + "\"\r\n" +
                                 ".Set DiskDirectory1 = \"" + tmp_dir + "\"\r\n" +
                                 ".Set MaxDiskSize = 0\r\n" +
                                 ".Set Cabinet = on\r\n" +
                                 ".Set Compress = on\r\n" +
                                 ".Set CompressionType = MSZIP\r\n\r\n";
                List<String> all_copied_files = new List<String>();
                // Each input is copied into the temporary folder and listed in the directive file
                // with its bare name as the name inside the cabinet. Two inputs with the same file
                // name make File.Copy throw, which is reported through err_txt.
                for (int i = 0; i < input_files.Count; i++)
                {
                    String tmp_copy_path = Path.Combine(tmp_dir, Path.GetFileName(input_files[i]));
                    ddf_txt += "\"" + tmp_copy_path + "\" \"" + Path.GetFileName(input_files[i]) + "\"\r\n";
                    all_copied_files.Add(tmp_copy_path);
                    File.Copy(input_files[i], tmp_copy_path);
                }
                File.WriteAllText(ddf_cab_name, ddf_txt, System.Text.Encoding.Default);
                string str_param = "/f \"" + ddf_cab_name + "\"";
                string what_srv = "makecab.exe";
                Process pr = Process.Start(what_srv, str_param);
                bool exit_ok = true;
                // Timeout in seconds: 1200 s, so makecab gets up to 20 minutes before it is killed
                // and the call fails.
                int wait_call = 1200;
                if (pr != null)
                {
                    exit_ok = pr.WaitForExit(1000 * (wait_call));
                    if (!exit_ok)
                    {
                        pr.Kill();
                    }
                    else
                    {
                        if (pr.ExitCode != 0)
                        {
                            throw new SystemException("makecab.exe вернул отрицательный результат - " + pr.ExitCode.ToString());
                        }
                    }
                }
                else
                {
                    throw new SystemException("Не могу запустить процесс: " + what_srv + ",\r\n с параметрами:" + str_param);
                }
                if (!exit_ok)
                {
                    throw new SystemException("makecab.exe не вернул управление - таймаут.");
                }
                // The finished cabinet replaces out_f. File.Delete does not fail when out_f is
                // absent, so a first-time output works too.
                if (File.Exists(out_cab_name))
                {
                    File.Delete(out_f);
                    File.Move(out_cab_name, out_f);
                }
                else
                {
                    throw new SystemException("Выходной файл архива - не найден!");
                }
                ret = true;
            }
            catch (Exception ex)
            {
                new REvent(ex).log();
                err_txt = ex.Message;
                ret = false;
            }
            // The temporary folder is removed recursively whether packing succeeded or failed.
            if (tmp_dir_cr)
            {
                Directory.Delete(tmp_dir, true);
            }
            return ret;
        }


        /// <summary>
        /// Copies the inputs into one temporary folder next to the archiver and packs that folder
        /// into out.arj in a second temporary folder. The result is then moved onto out_f. With
        /// arch_limit_kb above zero, the archive is split into volumes of that many kilobytes, and
        /// the extra volume files are placed next to out_f and appended to additional_files.
        /// </summary>
        public static bool ArjFiles(List<String> input_files, String out_f, out String err_txt, int arch_limit_kb = 0, 
            List<string> additional_files = null)
        {
            bool ret = false;
            err_txt = "";
            // An existing output is deleted before the try, so a failure here propagates as an
            // exception.
            if (File.Exists(out_f))
            {
                File.Delete(out_f);
            }
            try
            {
                List<String> tmp_copied = new List<string>();
                string str_prog_path = base_utils.extract_path(CRMyArj.arj_dir);
                String tmp_dir = str_prog_path + "\\" + System.Guid.NewGuid().ToString().Substring(0, 8);
                Directory.CreateDirectory(tmp_dir);
                String tmp_res_path = str_prog_path + "\\" + System.Guid.NewGuid().ToString().Substring(0, 8);
                String tmp_res_path2 = tmp_res_path;
                Directory.CreateDirectory(tmp_res_path);
                tmp_res_path += "\\out.arj";
                for (int i = 0; i < input_files.Count; i++)
                {
                    String tmp_f = tmp_dir + "\\" + base_utils.extract_filename(input_files[i]);
                    tmp_copied.Add(tmp_f);
                    File.Copy(input_files[i], tmp_f);
                }
                string str_arj_param = "";
                if (arch_limit_kb > 0)
                {
                    // With arch_limit_kb = 1440 the arguments become: a -v1440k -y -e
                    // "<res>\out.arj" "<tmp>\*.*".
                    str_arj_param = "a -v" + arch_limit_kb.ToString() + "k -y -e ";
                }
                else
                {
                    str_arj_param = "a -y -e ";
                }
                str_arj_param += "\"" + tmp_res_path + "\"";
                str_arj_param += " \"" + tmp_dir + "\\*.*\"";

                string prog_name = CRMyArj.arj_dir;
                // When the archiver file is missing, the method returns false and err_txt stays
                // empty.
                if (!File.Exists(prog_name))
                {
                    new RexBaseException("Архиватор ARJ не найден!", true, false);
                    return false;
                }
                Process pr = Process.Start(prog_name, str_arj_param);
                // Waits with no timeout for the archiver to finish.
                pr.WaitForExit();
                if (!pr.HasExited)
                {
                    pr.Kill();
                }
                for (int i = 0; i < tmp_copied.Count; i++)
                {
                    File.Delete(tmp_copied[i]);
                }
                File.Delete(out_f);

                string out_f_path = Path.GetDirectoryName(out_f);
                File.Move(tmp_res_path, out_f);
                // Volumes after the first are named out.a01, out.a02 and so on, up to .a99. For
                // out_f C:\x\rep.arj, out.a01 becomes C:\x\rep.a01, replacing any existing file,
                // and the loop stops at the first missing number.
                if (arch_limit_kb > 0)
                {
                    int idx = 0;
                    string tmp_s = ".a" + (++idx).ToString("D2");
                    string tmp_ss = Path.Combine(tmp_res_path2, "out" + tmp_s);
                    while (File.Exists(tmp_ss) && idx <= 99)
                    {
                        string out_f_name = Path.GetFileNameWithoutExtension(out_f);
                        string tmp_ssd = Path.Combine(out_f_path, out_f_name + tmp_s);

                        File.Delete(tmp_ssd);
                        File.Move(tmp_ss, tmp_ssd);
                        if (additional_files != null)
                        {
                            additional_files.Add(tmp_ssd);
                        }
                        tmp_s = ".a" + (++idx).ToString("D2");
                        tmp_ss = Path.Combine(tmp_res_path2, "out" + tmp_s);
                    }
                }

                // Both deletes are non-recursive, so they succeed only when the copies and all
                // moved result files have left the folders.
                Directory.Delete(tmp_dir);
                Directory.Delete(tmp_res_path2);
                ret = true;
            }
            catch (Exception ex)
            {
                try
                {
                    File.Delete(out_f);
                }
                catch (Exception) { }
                err_txt = ex.Message;
                ret = false;
            }
            return ret;
        }

        /// <summary>
        /// Copies every volume into a new folder next to the archiver and extracts the set there,
        /// starting from input_files[0] at its original location, so the first list item must be
        /// the first volume. The copies are deleted afterwards, so the returned list holds only
        /// extracted files. The caller receives tmp_dir and is responsible for removing it. Errors
        /// are logged and give an empty or partial list.
        /// </summary>
        public static List<string> UnarjFilesMultyVolume(List<String> input_files, out String tmp_dir)
        {
            List<String> ret = new List<string>();
            tmp_dir = base_utils.extract_path(CRMyArj.arj_dir) + "\\" + System.Guid.NewGuid().ToString().Substring(0, 8);
            Directory.CreateDirectory(tmp_dir);

            List<String> tmp_copied = new List<string>();
            try
            {
                
                for (int i = 0; i < input_files.Count; i++)
                {
                    String tmp_f = Path.Combine(tmp_dir, Path.GetFileName(input_files[i]));
                    tmp_copied.Add(tmp_f);
                    File.Copy(input_files[i], tmp_f);
                }
                string str_arj_param = "x -y -v \"" + input_files[0] + "\" \"" + tmp_dir + "\"";
               
                string prog_name = CRMyArj.arj_dir;
                if (!File.Exists(prog_name))
                {
                    throw new Exception("Архиватор ARJ не найден!");
                }
                Process pr = Process.Start(prog_name, str_arj_param);
                // Waits at most 120000 ms, two minutes, before killing the archiver.
                pr.WaitForExit(120000);
                if (!pr.HasExited)
                {
                    pr.Kill();
                }
                for (int i = 0; i < tmp_copied.Count; i++)
                {
                    File.Delete(tmp_copied[i]);
                }
                String[] wfiles = Directory.GetFiles(tmp_dir + "\\");
                if(wfiles.Length > 0)
                {
                    ret = wfiles.ToList();
                }
            }
            catch (Exception ex)
            {
                new REvent(ex).log();
            }

            return ret;
        }

        /// <summary>
        /// A missing file either throws or leaves an empty instance, depending on use_exceptions. A
        /// .zip larger than 10,000,000 bytes is kept open and only its entry names are read.
        /// Anything else is opened with SevenZipExtractor, optionally with a forced format, and
        /// every entry is extracted into its own memory stream. With use_exceptions false, a
        /// failure keeps whatever entries were extracted before it.
        /// </summary>
        public CRMyArj(String input_arch_name, bool use_exceptions = true, SevenZipFormat? known_format = null)
        {
            if (!File.Exists(input_arch_name))
            {
                if (use_exceptions)
                {
                    throw new RexBaseException("не найден файл " + input_arch_name, true, false);
                }
                return;
            }

            FileInfo fInfo = new FileInfo(input_arch_name);
            if(fInfo.Length > 10000000 && fInfo.Extension.ToLower() == ".zip")
            {
                zip_arch = System.IO.Compression.ZipFile.Open(input_arch_name, ZipArchiveMode.Read);
                zip_arch_entry_names = new List<string>();
                foreach (ZipArchiveEntry entry in zip_arch.Entries)
                {
                    zip_arch_entry_names.Add(entry.FullName);
                }
                return;
            }

            ArchiveFile tmpArchiveFile = null;
            FileStream inFs = null;
            try
            {
                if (known_format != null)
                {
                    tmpArchiveFile = new ArchiveFile(input_arch_name, (SevenZipFormat)known_format);
                }
                else
                {
                    tmpArchiveFile = new ArchiveFile(input_arch_name);
                }

                if (!tmpArchiveFile.is_archive_loaded())
                {
                    if (use_exceptions)
                    {
                        throw new Exception("Файл " + input_arch_name + " не является архивным или тип архива не распознан!");
                    }
                }

                for (int i = 0; i < tmpArchiveFile.Entries.Count; i++)
                {
                    MemoryStream mem_block = new MemoryStream();
                    tmpArchiveFile.Entries[i].Extract(mem_block);
                    mem_blocks.Add(mem_block);
                    f_names.Add(tmpArchiveFile.Entries[i].FileName);
                }

            }
            catch (Exception ex)
            {
                if (use_exceptions)
                {
                    throw ex;
                }
            }
            finally
            {
                // The SevenZipExtractor archive is always disposed here; extracted contents live
                // on in mem_blocks.
                if (tmpArchiveFile != null)
                {
                    tmpArchiveFile.Dispose();
                }
                if (inFs != null)
                {
                    inFs.Close();
                }
            }
        }

        //получить список имен (с путями) в архиве
        public void get_f_names(out List<string> fn, bool only_short_names = false)
        {
            fn = new List<string>();
            if (zip_arch_entry_names != null)
            {
                for (int i = 0; i < zip_arch_entry_names.Count; i++)
                {
                    if (only_short_names)
                    {
                        fn.Add(Path.GetFileName(zip_arch_entry_names[i]));
                    }
                    else
                    {
                        fn.Add(zip_arch_entry_names[i]);
                    }
                }
            }
            else
            {
                for (int i = 0; i < f_names.Count; i++)
                {
                    String tmp_s = f_names[i];
                    if (only_short_names)
                    {
                        int sp_l;
                        if ((sp_l = tmp_s.LastIndexOf('\\')) > -1)
                        {
                            tmp_s = tmp_s.Substring(sp_l + 1);
                        }
                        else if ((sp_l = tmp_s.LastIndexOf('/')) > -1)
                        {
                            tmp_s = tmp_s.Substring(sp_l + 1);
                        }
                    }
                    fn.Add(tmp_s);
                }
            }
        }

        public int get_count()
        {
            if (zip_arch_entry_names != null)
            {
                return zip_arch_entry_names.Count;
            }
            else
            {
                return f_names.Count;
            }
        }

        /// <summary>
        /// Only releases the open large zip. Memory streams from the other mode are closed one by
        /// one by extract_file_by_num.
        /// </summary>
        public void dispose()
        {
            if(zip_arch != null)
            {
                zip_arch.Dispose();
                zip_arch = null;
                zip_arch_entry_names = null;
            }
        }

        /// <summary>
        /// In large-zip mode, an index past the end does nothing and an existing target file is
        /// overwritten. In memory mode, the target is created or truncated, the block is written,
        /// and then the block's stream is closed, so each entry can be written only once per
        /// instance.
        /// </summary>
        public void extract_file_by_num(int i, String full_out_path)
        {
            if (zip_arch_entry_names != null)
            {
                if (i < zip_arch_entry_names.Count)
                {
                    zip_arch.GetEntry(zip_arch_entry_names[i]).ExtractToFile(full_out_path, true);
                }
            }
            else
            {
                FileStream outFs = new FileStream(full_out_path, FileMode.Create, FileAccess.ReadWrite);
                if (i < mem_blocks.Count)
                {
                    mem_blocks[i].WriteTo(outFs);
                }
                mem_blocks[i].Close();
                outFs.Close();
                outFs.Dispose();
            }
        }
    }
}
