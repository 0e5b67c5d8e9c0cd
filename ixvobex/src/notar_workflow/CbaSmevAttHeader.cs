/*
 * Finds where an attachment named in a message actually sits on disk and keeps that path in
 * real_cba_full_f_path. The constructor only records the client id, attachment id and file path,
 * so try_find_attachment must be called with the adapter's attachment folder before
 * real_cba_full_f_path holds anything. A path that has a directory part is accepted as is when the
 * file exists. A bare file name is searched first under a client-id subfolder and then under an
 * attachment-id/client-id subfolder, and the method throws if nothing is found.
 */
using System;
using System.Windows.Forms;
using System.ServiceProcess;

using System.IO;



using Npgsql;

using ixvobex;

namespace notar_workflow
{
   public class CbaSmevAttHeader
   {
       public string smev_client_id = "";
       public string att_id = "";

       public string file_path = "";

       /// <summary>
       /// Stays empty until try_find_attachment returns without throwing, so read it only after a
       /// successful call.
       /// </summary>
       public string real_cba_full_f_path = "";

        public CbaSmevAttHeader(string _smev_cl_id, string _att_id, string _file_path)
        {
            smev_client_id = _smev_cl_id;
            att_id = _att_id;

            file_path = _file_path;
        }

        public void try_find_attachment(string cba_att_dir_path)
        {
            if (!string.IsNullOrEmpty(Path.GetDirectoryName(file_path)))
            {
                // если наша папка в файле
                if (File.Exists(file_path))
                {
                    new REventTraceDisk("CbaSmevAttHeader - найден файл вложения по пути - " + file_path);

                    real_cba_full_f_path = file_path;
                }
                else
                {
                    throw new Exception("Не можем найти файл вложения " + file_path + " !");
                }
            }
            else
            {
                real_cba_full_f_path = "";

                string sm_cl_path = Path.Combine(cba_att_dir_path, smev_client_id);

                if (Directory.Exists(sm_cl_path))
                {
                    string full_try = Path.Combine(sm_cl_path, file_path);

                    if (File.Exists(full_try))
                    {
                        new REventTraceDisk("CbaSmevAttHeader - найден файл вложения по пути - " + full_try);

                        real_cba_full_f_path = full_try;
                    }
                }

                // The second lookup runs only if the first one missed and an attachment id was
                // given. For file_path "a.pdf", client "C1" and att_id "A7", it tries
                // cba_att_dir_path\A7\C1\a.pdf after cba_att_dir_path\C1\a.pdf has failed.
                if (real_cba_full_f_path == "" && att_id != "")
                {
                    string att_id_path = Path.Combine(cba_att_dir_path, att_id);

                    if (Directory.Exists(att_id_path))
                    {
                        sm_cl_path = Path.Combine(att_id_path, smev_client_id);

                        if (Directory.Exists(sm_cl_path))
                        {
                            string full_try = Path.Combine(sm_cl_path, file_path);

                            if (File.Exists(full_try))
                            {
                                new REventTraceDisk("CbaSmevAttHeader - найден файл вложения по пути - " + full_try);

                                real_cba_full_f_path = full_try;
                            }
                        }
                    }
                }

                if (real_cba_full_f_path == "")
                {
                    throw new Exception("Не можем найти файл вложения " + file_path + " в папке вложений адаптера Минцифры!");
                }
            }
        }
   }
}
