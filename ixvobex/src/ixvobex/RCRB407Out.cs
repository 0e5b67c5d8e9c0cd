/*
 * Picks outgoing DI XML files whose attachments are all in place and turns them into signed,
 * compressed and encrypted archives. Cb407OutFileEnumerator lists files by mask and keeps a DI
 * file only when it and every attachment named in its Раздел911 section pass
 * file_utils.try_block_file and are non-empty; in 201 mode it also returns matching files that no
 * DI file references. Fsfm407OutContext takes such a list, copies and signs each file, builds an
 * ARJ archive, then gzips, encrypts and signs every archive volume, and wraps or sends it
 * depending on the workflow mode. One context instance owns a timestamped temp folder, and each
 * call gets fresh numbered subfolders inside it.
 */
using System;
using System.Xml;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Threading;

namespace ixvobex
{
   class Cb407OutFileEnumerator : RCFileEnumerator
   {
      /// <summary>
      /// Static, so the five-minute throttle on missing-attachment warnings is shared by every
      /// enumerator in the process; MinValue means no warning has been written yet.
      /// </summary>
      protected static DateTime last_warn_time = DateTime.MinValue;
      /// <summary>
      /// When true, enum_files_by_mask also returns non-DI files that no DI file in the same pass
      /// lists as an attachment.
      /// </summary>
      protected bool arch_201_mode;

      /// <summary>
      /// Collects those unreferenced files; it grows across enum_files_by_mask calls until reset()
      /// replaces it.
      /// </summary>
      protected List<string> not_attached_files = new List<string>();


      public Cb407OutFileEnumerator(bool _arch_201_mode) : base()
      {
         arch_201_mode = _arch_201_mode;
      }
      /// <summary>
      /// A new list is created rather than cleared, so a list handed out earlier by
      /// get_not_attached_files keeps its contents.
      /// </summary>
      public override void reset()
      {
         was_called = false;
         not_attached_files = new List<string>();
      }

      /// <summary>
      /// Reads every ИмФайлВлож child of each Раздел911 element (the lowercase tag is tried only
      /// when no capitalised one exists) and resolves the names against the DI file's folder. If
      /// loading or parsing throws, the error is logged, error is set, and the names gathered
      /// before the failure are still returned. With check_existance set, the first missing
      /// attachment sets error and stops the check.
      /// </summary>
      public static List<string> get_att_files_for_DI_file(string full_di_f_name, out bool error, bool check_existance)
      {
         string err_msg = "";
         error = false;

         List<string> rs = new List<string>();

         string att_f_path = Path.GetDirectoryName(full_di_f_name);
         try
         {
            XmlDocument x_doc = new XmlDocument();
            x_doc.Load(full_di_f_name);
            XmlNodeList rzd_911_nodes = null;
            XmlNode rzd_911_node = null;
            rzd_911_nodes = x_doc.GetElementsByTagName("Раздел911");
            if (rzd_911_nodes.Count == 0)
               rzd_911_nodes = x_doc.GetElementsByTagName("раздел911");
            for (int i = 0; i < rzd_911_nodes.Count; i++)
            {
               rzd_911_node = rzd_911_nodes[i];
               for (int k = 0; k < rzd_911_node.ChildNodes.Count; k++)
               {
                  // Every child is cast to XmlElement; a non-element child throws
                  // InvalidCastException, which the catch below reports like any other load error.
                  XmlElement inn_k_node = ((XmlElement)rzd_911_node.ChildNodes[k]);
                  string val = inn_k_node.InnerText.Trim();
                  if (inn_k_node.Name == "ИмФайлВлож")
                  {
                     // Names are relative to the DI file, e.g. C:\in\DI_x.xml listing a.pdf gives
                     // C:\in\a.pdf.
                     rs.Add(Path.Combine(att_f_path, val));
                  }
               }
            }
         }
         catch (SystemException se)
         {
            new REvent(se).log();
            err_msg = se.Message;
            error = true;
         }

         if (check_existance)
         {
            for (int i = 0; i < rs.Count; i++)
            {
               // A warning may be written if none was written before or the last one is more than
               // five minutes old.
               bool new_need_rep = false;
               if (last_warn_time != DateTime.MinValue)
               {
                  if (DateTime.Now > last_warn_time.AddMinutes(5))
                  {
                     new_need_rep = true;
                  }
               }
               else
               {
                  new_need_rep = true;
               }


               if (!File.Exists(rs[i]))
               {
                  if (new_need_rep)
                  {
                     // The timestamp moves only when a warning is actually logged, so the window
                     // counts from the last logged warning.
                     last_warn_time = DateTime.Now;
                     err_msg = "Не найден файл вложения - " + rs[i] + " ссылка на который указана в " + Path.GetFileName(full_di_f_name);
                     new REvent(ELogLevel.UA_LOG_WARN, ELogType.UA_LOGT_SYSTEM, "407-П формирование архивов, ожидаем файлы вложений!", err_msg).log();
                  }

                  // error is set even when the warning is suppressed, so the caller still rejects
                  // the DI file.
                  error = true;
                  break;
               }
            }
         }

         return rs;
      }

      /// <summary>
      /// Returns the uppercased name of the file's immediate parent folder when it looks like an
      /// archive name from get_next_ko_arch_fname, otherwise "". Length 30 means DIFM_ + 9 digits +
      /// _ + 8 digits + _ + 2 digits + _ + 3 digits; length 31 allows 3 digits in the fourth group.
      /// Only a backslash is taken as a separator.
      /// </summary>
      public static string get_subdir_arch_f_name_from_input_file(string full_f_name)
      {
         string result = "";
         string parent_f_path = Path.GetDirectoryName(full_f_name);
         if (!string.IsNullOrEmpty(parent_f_path))
         {
              parent_f_path = parent_f_path.ToUpper();
              int sm_dir_idx = parent_f_path.LastIndexOf('\\');
              if (sm_dir_idx > 1)
              {
                 string future_fsfm_name = parent_f_path.Substring(sm_dir_idx + 1);

                 if (future_fsfm_name.Length == 30 || future_fsfm_name.Length == 31)
                 {
                    string sufx_1 = "";
                    string sufx_2 = "";
                    string sufx_3 = "";
                    if (future_fsfm_name.Length == 30)
                    {
                       sufx_1 = future_fsfm_name.Substring(24, 2);
                       sufx_2 = future_fsfm_name.Substring(27, 3);
                       sufx_3 = future_fsfm_name.Substring(26, 1);
                    }
                    if (future_fsfm_name.Length == 31)
                    {
                       sufx_1 = future_fsfm_name.Substring(24, 3);
                       sufx_2 = future_fsfm_name.Substring(28, 3);
                       sufx_3 = future_fsfm_name.Substring(27, 1);
                    }

                    if (future_fsfm_name.StartsWith("DIFM_") && future_fsfm_name[14] == '_' && future_fsfm_name[23] == '_' && sufx_3 == "_" &&
                       base_utils.is_str_num(future_fsfm_name.Substring(5, 9)) &&
                       base_utils.is_str_num(future_fsfm_name.Substring(15, 8)) &&
                       base_utils.is_str_num(sufx_2) &&
                       base_utils.is_str_num(sufx_1))
                    {
                       result = future_fsfm_name;
                    }
                }
              }
         }

         return result;
      }
      public static string get_substr_zapr_id_and_date(string full_f_name)
      {
         // For a 47-character uppercased base name starting with DI, returns the 44 characters
         // after the first three, e.g. the part after "DI_"; the character at index 2 is not
         // checked.
         string f = Path.GetFileNameWithoutExtension(full_f_name).ToUpper();
         if (f.Length == 47 && f.StartsWith("DI"))
         {
            return f.Substring(3, 44);
         }
         return "";
      }
      public static void generate_test_files()
      {
      }

      /// <summary>
      /// Makes two passes over the files matched by mask. In 201 mode the first pass gathers
      /// candidate non-DI files; the second pass accepts DI files and removes their attachments
      /// from the candidates. Excluded names are compared by exact string equality, and zero-size
      /// files are skipped in both passes.
      /// </summary>
      public override bool enum_files_by_mask(out string[] f_mas, string mask, string[] exclude_files, bool inv_flag)
      {
         // 47 is the length of an accepted DI_ base name without extension, the same length
         // get_substr_zapr_id_and_date expects.
         int arr201reglen = 47;


         was_called = true;
         bool res = false;
         string[] tmp_enuned_files = new string[0];
         tmp_enuned_files = file_utils.search_files_mask_light(mask);

         if (tmp_enuned_files.Length == 0)
         {
            f_mas = new string[0];
            return true;
         }

         List<string> future_files = new List<string>();
         List<string> zero_att_201_files = new List<string>();

         if (arch_201_mode)
         {
            for (int i = 0; i < tmp_enuned_files.Length; i++)
            {
               bool exclude = false;
               if (exclude_files != null)
               {
                  for (int k = 0; k < exclude_files.Length; k++)
                  {
                     if (exclude_files[k] == tmp_enuned_files[i])
                     {
                        exclude = true;
                        break;
                     }
                  }
               }
               if (!exclude)
               {
                  if (file_utils.get_file_size(tmp_enuned_files[i], true, true) == 0)
                  {
                     exclude = true;
                  }
               }
               if (!exclude)
               {
                  string f_wo_path = Path.GetFileNameWithoutExtension(tmp_enuned_files[i]).ToUpper();
                  string sufx_f_name = Path.GetExtension(tmp_enuned_files[i]).ToUpper();

                  // Any file that is not a 47-character DI_ name with a .XML extension becomes a
                  // candidate, including DI_ files of the wrong length or extension.
                  if (!f_wo_path.StartsWith("DI_") || f_wo_path.Length != arr201reglen || sufx_f_name != ".XML")
                  {
                     zero_att_201_files.Add(tmp_enuned_files[i]);
                  }
               }
            }
         }

         for (int i = 0; i < tmp_enuned_files.Length; i++)
         {
            bool exclude = false;
            if (exclude_files != null)
            {
               for (int k = 0; k < exclude_files.Length; k++)
               {
                  if (exclude_files[k] == tmp_enuned_files[i])
                  {
                     exclude = true;
                     break;
                  }
               }
            }
            if (!exclude)
            {
               if (file_utils.get_file_size(tmp_enuned_files[i], true, true) == 0)
               {
                  exclude = true;
               }
            }
            if (!exclude)
            {
               string f_wo_path = Path.GetFileNameWithoutExtension(tmp_enuned_files[i]).ToUpper();
               string sufx_f_name = Path.GetExtension(tmp_enuned_files[i]).ToUpper();

               if (f_wo_path.StartsWith("DI_") &&
                    f_wo_path.Length == arr201reglen &&
                    sufx_f_name == ".XML")
               {
                  bool attached_files_block_err = false;
                  // The DI file must pass try_block_file, and its size is checked again after that
                  // call, before its XML is read.
                  if (!file_utils.try_block_file(tmp_enuned_files[i], 6))
                  {
                     attached_files_block_err = true;
                  }
                  else
                  {
                     if (file_utils.get_file_size(tmp_enuned_files[i], true, true) == 0)
                     {
                        attached_files_block_err = true;
                     }
                     else
                     {
                        List<string> att_files_list = get_att_files_for_DI_file(tmp_enuned_files[i], out attached_files_block_err, true);

                        // These attachments are dropped from the candidates even if the checks
                        // below later reject this DI file, so a referenced file is not sent on its
                        // own in the same pass.
                        if (arch_201_mode)
                        {
                           for (int k = 0; k < att_files_list.Count; k++)
                           {
                              // Matching is by exact path string, so a candidate is removed only
                              // if its enumerated path has the same form as the Path.Combine
                              // result.
                              if (zero_att_201_files.Contains(att_files_list[k]))
                              {
                                 zero_att_201_files.Remove(att_files_list[k]);
                              }
                           }
                        }

                        if (!attached_files_block_err)
                        {
                           // The first attachment that fails try_block_file or is empty rejects
                           // the whole DI file.
                           for (int k = 0; k < att_files_list.Count; k++)
                           {
                              if (!file_utils.try_block_file(att_files_list[k], 6))
                              {
                                 attached_files_block_err = true; break;
                              }

                              if (file_utils.get_file_size(att_files_list[k], true, true) == 0)
                              {
                                 attached_files_block_err = true; break;

                              }
                           }
                        }

                        if (!attached_files_block_err)
                        {
                           // Only the DI file is added; arch_new_files callers are expected to
                           // resolve attachments from its XML again.
                           future_files.Add(tmp_enuned_files[i]);
                        }
                     }
                  }
               }
            }
         }

         // Leftover candidates are appended to not_attached_files; if any one of them fails
         // try_block_file, the whole list is cleared, including entries kept from earlier calls
         // since reset.
         if (arch_201_mode)
         {
            for (int i = 0; i < zero_att_201_files.Count; i++)
            {
               not_attached_files.Add(zero_att_201_files[i]);
               if (!file_utils.try_block_file(zero_att_201_files[i], 6))
               {
                  not_attached_files.Clear(); break;
               }
            }

            for (int i = 0; i < not_attached_files.Count; i++)
            {
               // Every entry of not_attached_files is added, including any kept from earlier calls
               // since the last reset.
               future_files.Add(not_attached_files[i]);
            }
         }


         // Result order is accepted DI files first, then unreferenced files.
         f_mas = new string[future_files.Count];
         int idd = 0;

         foreach (string st in future_files)
         {
            f_mas[idd++] = st;
         }

         return res;
      }

      public List<string> get_not_attached_files()
      {
         // Returns the live list, not a copy.
         return not_attached_files;
      }

   }
   /// <summary>
   /// Owns one temp output folder, the database connection, the SVK configuration read at
   /// construction, and the 4-character KO and branch numbers used for wrapper archive names.
   /// </summary>
   public class Fsfm407OutContext
   {
      /// <summary>
      /// Shared by both subfolder helpers, so names never repeat inside one instance; the first
      /// arch_new_files call makes 000001 and arch_000002.
      /// </summary>
      private int dir_subd_counter = 1;
      private string dir_tmp_out = "";

      private PsDb db_conn;

      private epvv_workflow.RCSvkRFoivConfig epvv_svk_config;

      private RCWorkContext wc;

      /// <summary>
      /// Creates &lt;prog&gt;\407p and a unique out\&lt;timestamp&gt;_&lt;guid&gt; folder, throwing
      /// SystemException if either is missing afterwards. It then removes old subfolders of out via
      /// clear_subfolder_older; a cleanup error is only logged as a warning.
      /// </summary>
      protected void init_dirs(string _prog_data_dir)
      {
         string guid_val = base_utils.create_file_guid();
         string fsfm_tmp_dir = _prog_data_dir + "\\407p";
         string time_mark = DateTime.Now.ToString("yyyy_MM_dd_HH_mm_ss_");

         if (!Directory.Exists(fsfm_tmp_dir))
            Directory.CreateDirectory(fsfm_tmp_dir);
         if (!Directory.Exists(fsfm_tmp_dir))
            throw new SystemException("Не удалось инициализировать папку \"" + fsfm_tmp_dir + "\"");

         dir_tmp_out = fsfm_tmp_dir + "\\out\\" + time_mark + guid_val;
         Directory.CreateDirectory(dir_tmp_out);
         if (!Directory.Exists(dir_tmp_out))
            throw new SystemException("Не удалось инициализировать папку \"" + dir_tmp_out + "\"");

         string errm = "";
         file_utils.clear_subfolder_older(fsfm_tmp_dir + "\\out\\", 20, "", out errm);

         if (errm != "")
         {
            new REvent(ELogLevel.UA_LOG_WARN, ELogType.UA_LOGT_SYSTEM, "Ошибка очистки временной папки для 5930", errm).log();
         }
      }

      public Fsfm407OutContext(string prog_dir, PsDb _db_conn, string _st_ko_num4, string _st_fil_num4, RCWorkContext _wc)
      {
         // Folders are created before the configuration is read; a failure in either step throws
         // out of the constructor.
         init_dirs(prog_dir);

         db_conn = _db_conn;

         RCLocalDbConfig cli_config = new RCLocalDbConfig(db_conn);
         epvv_svk_config = cli_config.get_current_svk_foiv_config();

         st_ko_numb4 = _st_ko_num4;
         st_fil_numb4 = _st_fil_num4;

         wc = _wc;
      }

      private string st_ko_numb4 = "";
      private string st_fil_numb4 = "";

      /// <summary>
      /// Splits "bik/ko/branch" with '/' or '\' separators, trimming each part, e.g.
      /// "123456789/0001/0002" gives bik_9 "123456789", ko_num_4 "0001", fil_num_4 "0002" and
      /// returns true. At each split '/' is looked for before '\'. The third part takes the rest of
      /// the string, so an extra separator makes its length wrong and the method returns false. On
      /// false the out values may hold parts already parsed.
      /// </summary>
      public static bool parse_ko_numb_bik_regn4_fil4(string st, out string bik_9, out string ko_num_4, out string fil_num_4)
      {
         ko_num_4 = "";
         fil_num_4 = "";
         bik_9 = "";

         int idfind = st.IndexOf('/');
         if (idfind == -1)
         {
            idfind = st.IndexOf('\\');
         }
         if (idfind == -1)
         {
            return false;
         }
         bik_9 = st.Substring(0, idfind).Trim();
         if (bik_9.Length != 9)
         {
            return false;
         }
         st = st.Substring(idfind + 1);

         if (st.Length == 0)
         {
            return false;
         }

         idfind = st.IndexOf('/');
         if (idfind == -1)
         {
            idfind = st.IndexOf('\\');
         }
         if (idfind == -1)
         {
            return false;
         }
         ko_num_4 = st.Substring(0, idfind).Trim();
         if (ko_num_4.Length != 4)
         {
            return false;
         }

         fil_num_4 = st.Substring(idfind + 1).Trim();
         if (fil_num_4.Length != 4)
         {
            return false;
         }

         return true;
      }

      /// <summary>
      /// Captured once at construction, so every archive name from this instance uses that date
      /// even if the run crosses midnight.
      /// </summary>
      private DateTime dt_now = DateTime.Now;

      private string create_local_subdir()
      {
         string dir = dir_tmp_out + "\\" + (dir_subd_counter++).ToString("D6");
         Directory.CreateDirectory(dir);
         return dir;
      }
      private string create_local_subdir_arch()
      {
         string dir = dir_tmp_out + "\\arch_" + (dir_subd_counter++).ToString("D6");
         Directory.CreateDirectory(dir);
         return dir;
      }

      /// <summary>
      /// Replaces f_in with its gzip-compressed content under the same name. The whole file is read
      /// into memory, written to f_in.gz, the original is deleted and the .gz is renamed back. If
      /// the rename throws, it waits one second and retries the delete and rename once. Any failure
      /// is rethrown as SystemException, and finally removes a leftover .gz.
      /// </summary>
      protected static void gzip_pack(string f_in)
      {
         string f_out = f_in + ".gz";
         // FileMode.CreateNew fails if the target exists, so a stale .gz is removed first.
         if (File.Exists(f_out))
            File.Delete(f_out);
         try
         {
            byte[] b = File.ReadAllBytes(f_in);
            using (FileStream input = new FileStream(f_out, FileMode.CreateNew))
            {
               // With leaveOpen false, disposing the GZipStream also closes the FileStream and
               // writes the gzip trailer before the file is renamed.
               using (GZipStream zip = new GZipStream(input, CompressionMode.Compress, false))
               {
                  zip.Write(b, 0, b.Length);
                  zip.Flush();
               }
            }

            File.Delete(f_in);
            bool is_src_deleted = false;
            try
            {
               File.Move(f_out, f_in);
               is_src_deleted = true;
            }
            catch (Exception)
            {
               Thread.Sleep(1000);
            }
            if (!is_src_deleted)
            {
               File.Delete(f_in);
               File.Move(f_out, f_in);
            }
         }
         catch (Exception e567)
         {
            throw new SystemException("Ошибка сжатия файла GZIP:" + e567.Message);
         }
         finally
         {
            if (File.Exists(f_out))
               File.Delete(f_out);
         }
      }

      /// <summary>
      /// Copies source_files into a fresh temp folder, signs each copy in place, packs them into
      /// one ARJ archive, then gzips, encrypts for sc_to and signs every archive volume. Each
      /// volume is then returned as is, wrapped, or wrapped and sent, depending on enclose_arch and
      /// epvv_mode. Returns false with err_msg on most failures; a missing signing config or
      /// missing KO/branch numbers throw instead.
      /// </summary>
      public bool arch_new_files(List<string> source_files, RCSignaContact sc_to, string bk_code, RCStrProcessor str_proc,
                bool pr101, bool pr201, bool digit3_cntr, bool enclose_arch,
                string preffered_arch_name,
                out string err_msg, out List<string> arch_tmp_files_paths,
                out string fsfm_zapr_id, out string tran_woe, uint epvv_mode)
      {
         tran_woe = "";
         fsfm_zapr_id = "";
         arch_tmp_files_paths = new List<string>();
         err_msg = "";

         bool res = false;

         List<string> tmp_files = new List<string>();

         string local_tmp_dir = create_local_subdir();
         string local_tmp_arch_dir = create_local_subdir_arch();
         try
         {
            for (int i = 0; i < source_files.Count; i++)
            {
               string new_f_copy = Path.Combine(local_tmp_dir, Path.GetFileName(source_files[i]));
               // File.Copy does not overwrite, so two sources with the same file name in one call
               // fail here and are reported through err_msg.
               File.Copy(source_files[i], new_f_copy);
               tmp_files.Add(new_f_copy);

               string zapr_id_and_date = Cb407OutFileEnumerator.get_substr_zapr_id_and_date(source_files[i]);
               if (zapr_id_and_date != "")
               {
                  // Keeps the first 26 characters of the 44-character part; when several DI files
                  // are given, the last one sets fsfm_zapr_id.
                  fsfm_zapr_id = zapr_id_and_date.Substring(0, 26);
               }
            }
         }
         catch (Exception ex_copy)
         {
            err_msg = ex_copy.Message;
            return res;
         }

         RCSignaConf s_conf = sc_to.get_s_conf_ptr();
         if (s_conf == null)
            throw new SystemException("arch_tran_tmp - NULL pointer SC-conf");

         string local_err = "";
         RCSignaContext sign_ctx = new RCSignaContext();
         // Initialised before the try, but its error is checked inside it, so close_all in finally
         // still runs on that early return.
         sign_ctx.init_sign_local(s_conf, out local_err);

         try
         {
            if (!string.IsNullOrEmpty(local_err))
            {
               err_msg = local_err;
               return res;
            }
            for (int i = 0; i < tmp_files.Count; i++)
            {
               sign_ctx.sign_file(out local_err, tmp_files[i], tmp_files[i], s_conf, false);
               if (!string.IsNullOrEmpty(local_err))
               {
                  err_msg = local_err;
                  return res;
               }
            }

            // tran_woe is the archive base name without extension; it is also handed back to the
            // caller.
            tran_woe = get_next_ko_arch_fname(bk_code, pr101, pr201, digit3_cntr, str_proc, preffered_arch_name);
            string arch_rs_file = Path.Combine(local_tmp_arch_dir, tran_woe + ".arj");
            List<string> in_arch_parts = new List<string>();
            // in_arch_parts receives any extra volume files ARJ creates next to arch_rs_file.
            if (!CRMyArj.ArjFiles(tmp_files, arch_rs_file, out err_msg, 5120, in_arch_parts))
            {
               return res;
            }


            List<string> _in_arch_result = new List<string>();
            _in_arch_result.Add(arch_rs_file);
            for (int i = 0; i < in_arch_parts.Count; i++)
            {
               _in_arch_result.Add(in_arch_parts[i]);
            }

            // Each volume goes through gzip, then encryption, then signing, all in place; the
            // order fixes how the receiver must unpack it.
            for (int i = 0; i < _in_arch_result.Count; i++)
            {
               gzip_pack(_in_arch_result[i]);
               sign_ctx.encrypt_file(out err_msg, _in_arch_result[i], _in_arch_result[i], sc_to);
               if (!string.IsNullOrEmpty(err_msg))
               {
                  return res;
               }
               sign_ctx.sign_file(out err_msg, _in_arch_result[i], _in_arch_result[i], s_conf, false);
               if (!string.IsNullOrEmpty(err_msg))
               {
                  return res;
               }

               string local_out_arch_path = "";
               // Wrapping happens when enclose_arch is set or in any non-SVK mode; otherwise the
               // processed volume itself is the output.
               if (enclose_arch || epvv_mode != lkcb_workflow.EDocRFoivWorkFlowType.P5_RFOIV_WORKFLOW_TYPE_SVK)
               {
                  bool is_embed_file_need = epvv_svk_config.check_out_chapter_enabled("fz");

                  string local_enc_name_arch = "";
                  // Non-SVK modes, and SVK with the fz chapter enabled, take the wrapper name from
                  // RCRFoivFactory; empty KO or branch numbers throw right after the name is
                  // built.
                  if (epvv_mode != lkcb_workflow.EDocRFoivWorkFlowType.P5_RFOIV_WORKFLOW_TYPE_SVK || is_embed_file_need)
                  {
                     local_enc_name_arch = epvv_workflow.RCRFoivFactory.make_new_tr_arch_name(new epvv_workflow.EnRFoivCharterType("fz"), st_ko_numb4, st_fil_numb4);
                     if (st_ko_numb4 == "" || st_fil_numb4 == "")
                     {
                        throw new SystemException("Не задан рег.номер КО и номер филиала!");
                     }
                  }
                  else
                  {
                     local_enc_name_arch = get_next_enclosed_arch_fname(tran_woe, i);
                  }


                  string local_enc_path = Path.Combine(local_tmp_dir, local_enc_name_arch);

                  // In non-SVK modes the volume is zipped and sent at once; the send result is
                  // only logged and does not change the return value.
                  if (epvv_mode != lkcb_workflow.EDocRFoivWorkFlowType.P5_RFOIV_WORKFLOW_TYPE_SVK)
                  {
                     epvv_workflow.RCRFoivFactory.make_out_zip_file(_in_arch_result[i], local_enc_path, out local_out_arch_path);
                     string _fr_errm = "";
                     epvv_workflow.RCRFoivExArchInfo extra_info = new epvv_workflow.RCRFoivExArchInfo();
                     extra_info.chapter_type = new epvv_workflow.EnRFoivCharterType("fz");
                     extra_info.enclosed_arch_fname = tran_woe + ".arj";
                     if (epvv_mode == lkcb_workflow.EDocRFoivWorkFlowType.P5_RFOIV_WORKFLOW_TYPE_EPVV_TEST)
                     {
                        extra_info.is_test = true;
                     }
                     if (epvv_workflow.RCRFoivFactory.send_rfoiv_vpbr(db_conn, local_enc_path, extra_info, st_ko_numb4, st_fil_numb4, epvv_mode, out _fr_errm))
                     {
                        new REventContext(wc, ELogLevel.UA_LOG_INFO, _fr_errm, _fr_errm).log();
                     }
                     else
                     {
                        new REventContext(wc, ELogLevel.UA_LOG_ERROR, _fr_errm).log();
                     }
                  }
                  else if (is_embed_file_need)
                  {
                     epvv_workflow.RCRFoivFactory.make_out_zip_file(_in_arch_result[i], local_enc_path, out local_out_arch_path);
                  }
                  else
                  {
                     // SVK without embedding wraps the volume in a single-file ARJ named by
                     // get_next_enclosed_arch_fname.
                     if (!CRMyArj.ArjFiles(new List<string>() { _in_arch_result[i] }, local_enc_path, out err_msg, 0, null))
                     {
                        return false;
                     }
                  }

                  // The wrapper path local_enc_path is what the caller receives.
                  arch_tmp_files_paths.Add(local_enc_path);
               }
               else
                  arch_tmp_files_paths.Add(_in_arch_result[i]);
            }

            res = true;
         }
         finally
         {
            // Runs on every exit after the signing context exists, including early returns and
            // exceptions.
            sign_ctx.close_all();
            sign_ctx = null;
         }

         return res;
      }

      /// <summary>
      /// A non-empty preff_arch_name is returned unchanged without checks. Otherwise the name is
      /// DIFM_ + bk_code + _ + date + _ + counter + _ + code, where the code is 101, 201 or 000. If
      /// digit3 is false, one leading '0' is dropped. For example, bk_code "123456789", counter
      /// "007", pr201 and no digit3 give DIFM_123456789_&lt;yyyyMMdd&gt;_07_201, which is 30
      /// characters long.
      /// </summary>
      protected string get_next_ko_arch_fname(string bk_code, bool pr101, bool pr201, bool digit3, RCStrProcessor str_proc, string preff_arch_name)
      {
         if (preff_arch_name != "")
         {
            return preff_arch_name;
         }
         if (bk_code.Length != 9)
            throw new System.Exception("код БИК - должен быть 9 символов");
         string counter_val = "";
         string target_odb_id = "D3";
         string ko_id = "000";
         if (pr101)
         {
            counter_val = str_proc.get_ird_val(1070, target_odb_id, false, 0);
            ko_id = "101";
         }
         else if (pr201)
         {
            counter_val = str_proc.get_ird_val(1070, target_odb_id, false, 0);
            ko_id = "201";
         }
         else
         {
            counter_val = str_proc.get_ird_val(1070, target_odb_id, false, 0);
         }
         if (!digit3 && counter_val[0] == '0')
            counter_val = counter_val.Substring(1);
         string fnm = "DIFM_" + bk_code + "_" + dt_now.ToString("yyyyMMdd") + "_" + counter_val + "_" + ko_id;

         return fnm;
      }
      /// <summary>
      /// Substring(15) drops "DIFM_", the 9-character code and the following underscore, e.g. the
      /// name above with index 1 gives p407out_&lt;yyyyMMdd&gt;_07_201p1.arj.
      /// </summary>
      protected string get_next_enclosed_arch_fname(string orig_arch_f_name, int local_file_idx)
      {
         return "p407out_" + orig_arch_f_name.Substring(15) + "p" + local_file_idx.ToString() + ".arj";
      }
   }
}
