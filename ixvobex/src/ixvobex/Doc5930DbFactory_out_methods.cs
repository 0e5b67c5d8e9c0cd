/*
 * Copies the cached files of an outgoing message into the configured outgoing backup folder, and
 * records on the request the backup path of the first file.
 */
using RcTranCore;
using lkcb_workflow;
using Npgsql;
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace ixvobex
{
    public partial class Doc5930DbFactory : DocP5DbFactoryBase
    {
        /// <summary>
        /// Each file gets its folder from the template, filled with its name, root ES name, root
        /// and own type codes, report dates and the request's creation time. An existing target is
        /// deleted first so File.Copy does not fail on it. An exception ends the loop and is
        /// logged, and msg_backup_path is then stored even if empty. A folder that cannot be
        /// created returns early without storing it.
        /// </summary>
        public void backup_out_procedure(ActiveKoReq doc_req, List<string> msg_cache_files, out string msg_backup_path, RC5930Config f_conf)
        {
            msg_backup_path = "";
            string backParam = f_conf.get_dir_out_msg_backup;
            if (backParam != "" && msg_cache_files.Count > 0)
            {
                try
                {
                    for (int c = 0; c < msg_cache_files.Count; c++)
                    {
                        string name_woe = System.IO.Path.GetFileName(msg_cache_files[c]);
                        string root_es_f_name_woe = doc_req.get_root_es_f_name_woe();
                        string root_cf = ActiveKoReq.DocIntTypeToStrShort(doc_req.get_root_cf());
                        string cf = ActiveKoReq.DocIntTypeToStrShort(doc_req.get_cf());
                        RCRuntimeStore m = new RCRuntimeStore(name_woe, root_es_f_name_woe, root_cf, doc_req.get_root_otch_date(), root_es_f_name_woe);
                        m.set_5930_cf_doc_date(cf, doc_req.get_otch_date());
                        m.set_p5_msg_date_time(doc_req.get_dt_create());
                        string backupDir = file_utils.get_directory_name(RCStrProcessor.fill_res_value_mini_n_x(backParam, m));
                        if (!System.IO.Directory.Exists(backupDir))
                            System.IO.Directory.CreateDirectory(backupDir);
                        if (!System.IO.Directory.Exists(backupDir))
                        {
                            new REvent(ELogLevel.UA_LOG_WARN, ELogType.UA_LOGT_SYSTEM, @"Ошибка создания директории:" + backupDir, "").log();
                            return;
                        }
                        string destFileName = System.IO.Path.Combine(backupDir, name_woe);

                        file_utils.waitable_del_file_blocking(destFileName, 10);
                        System.IO.File.Copy(msg_cache_files[c], destFileName);
                        if (c == 0) msg_backup_path = destFileName;
                    }
                }
                catch (Exception ex)
                {
                    new REvent(ex).log();
                }
            }
            doc_req.set_backup_es_f_path(msg_backup_path);
        }
    }
}
