/*
 * Base class for rule operations that handle packets of files; it supplies shared helpers and has
 * no run of its own. The helpers move or copy temporary files to their result paths, make a backup
 * copy of an input file into the folder from result_secondary, build a report of counts per
 * document type, and check whether an option bit is set in the stored auth key. It also fixes two
 * flag defaults: the process is reported as not blocking, and input files as removed.
 * createInputFileReserveCopy finds the input file and then uses create_reserve_copy to do the
 * actual copy.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using System.IO;
using cb_workflow;

namespace ixvobex
{
    /// <summary>
    /// базовый класс для РВ 550 - обработка пакетов сл файлов
    /// </summary>
    class RCRuleOperation550 : RCRuleOperationBase
    {
        /// <summary>
        /// перегрузка
        /// </summary>
        /// <returns></returns>
        public override bool is_RO_flag_may_block_process()
        {
            // Constant false, so derived operations report that they do not block the process
            // unless they override this.
            return false;
        }

        /// <summary>
        /// перегрузка
        /// </summary>
        /// <returns></returns>
        public override bool is_RO_flag_in_files_removed()
        {
            return true;
        }

        /// <summary>
        /// переносит файлы в целевые папки
        /// </summary>
        /// <param name="source_tmp_files"></param>
        /// <param name="dest_tmp_files"></param>
        /// <param name="dest_file_infos"></param>
        /// <returns></returns>
        protected int move_files_to_result(List<string> source_tmp_files, List<string> dest_tmp_files, List<string> dest_file_infos, StringBuilder eventText)
        {
            // The three lists are read in parallel by index, and the length of source_tmp_files
            // sets the count. An empty destination means the file is not copied but is still
            // deleted and still listed in eventText; only real copies are counted. Example:
            // destinations "a", "", "b" give 2, and all three sources are deleted. Any exception
            // is logged and the loop moves on, so a failed copy leaves its source in place and
            // adds no line.
            int file_in_count = 0;
            for (int dfi = 0; dfi < source_tmp_files.Count; dfi++)
            {
                try
                {
                    if (dest_tmp_files[dfi] != "")
                    {
                        File.Copy(source_tmp_files[dfi], dest_tmp_files[dfi], true);
                        file_in_count++;
                    }
                    File.Delete(source_tmp_files[dfi]);
                    eventText.Append(dest_file_infos[dfi] + "\r\n");
                }
                catch (Exception ex)
                {
                    new REvent(ex).log();
                }
            }
            return file_in_count;
        }

        /// <summary>
        /// копирует файлы в целевые папки
        /// </summary>
        /// <param name="source_tmp_files"></param>
        /// <param name="dest_tmp_files"></param>
        /// <param name="dest_file_infos"></param>
        /// <returns></returns>
        protected int copy_files_to_result(List<string> source_tmp_files, List<string> dest_tmp_files, List<string> dest_file_infos, StringBuilder eventText)
        {
            // Same walk as move_files_to_result, but the sources are kept. The returned count
            // again includes only entries with a non-empty destination.
            int file_in_count = 0;
            for (int dfi = 0; dfi < source_tmp_files.Count; dfi++)
            {
                try
                {
                    if (dest_tmp_files[dfi] != "")
                    {
                        File.Copy(source_tmp_files[dfi], dest_tmp_files[dfi], true);
                        file_in_count++;
                    }
                    eventText.Append(dest_file_infos[dfi] + "\r\n");
                }
                catch (Exception ex)
                {
                    new REvent(ex).log();
                }
            }
            return file_in_count;
        }

        /// <summary>
        /// создание файловой резервной копии для входного файла с заданным коротким именем
        /// </summary>
        /// <param name="s_proc">парсер правила</param>
        /// <param name="rt_store">хранилище значений</param>
        /// <param name="input_files_list">список файлов-ответов</param>
        /// <param name="dest_f_name_full_res">полный путь к файлу резервной копии</param>
        /// <returns></returns>
        protected bool createInputFileReserveCopy(RCStrProcessor s_proc, RCRuntimeStore rt_store, string[] input_files_list, string fileNameShort, 
            out string dest_f_name_full_res)
        {
            // Only the file-name part is compared, ignoring case, so a short name matches an input
            // in any folder. The first match is copied and its result returned; no match gives
            // false with a null path.
            dest_f_name_full_res = null;
            foreach (String item in input_files_list)
            {
                if (fileNameShort.ToUpper().Equals(Path.GetFileName(item).ToUpper()))
                {
                    return create_reserve_copy(s_proc, rt_store, fileNameShort, item, out dest_f_name_full_res);
                }
            }
            return false;
        }

        /// <summary>
        /// получить отчёт о выполнении
        /// </summary>
        /// <param name="processed_types"></param>
        /// <param name="incl_doc"></param>
        /// <returns></returns>
        public string get_proc_report(SortedList<EDoc550Type, int> processed_types, bool incl_doc)
        {
            // incl_doc selects which types are counted: true counts only DOC_IN, false counts
            // every other type, and zero counts are skipped. Keys come in the SortedList's enum
            // order. Example: {DOC_IN:3, UV_IN:2} with incl_doc false gives the header, one UV_IN
            // line ending " - 2;" and a blank line; with incl_doc true it gives only the DOC_IN
            // line with 3.
            string res_str = "";
            //
            for (int pi = 0; pi < processed_types.Keys.Count; pi++)
            {
                int res_ind = processed_types[processed_types.Keys[pi]];
                if ((processed_types.Keys[pi] == EDoc550Type.DOC_TYPE_550_DOC_IN) && (incl_doc == false))
                {
                    res_ind = 0;
                }
                if ((processed_types.Keys[pi] != EDoc550Type.DOC_TYPE_550_DOC_IN) && (incl_doc == true))
                {
                    res_ind = 0;
                }
                if (res_ind > 0)
                {
                    if (res_str == "")
                    {
                        res_str = "Обработано сообщений:\r\n";
                    }
                    if (processed_types.Keys[pi] == EDoc550Type.DOC_TYPE_550_DOC_IN)
                    {
                        res_str += "    входящих ЭС - ";
                    }
                    if (processed_types.Keys[pi] == EDoc550Type.DOC_TYPE_550_UV_IN)
                    {
                        res_str += "    уведомлений о приеме архивных файлов - ";
                    }
                    if (processed_types.Keys[pi] == EDoc550Type.DOC_TYPE_550_UV_OUT)
                    {
                        res_str += "    исходящих уведомлений о принятии (непринятии) ЭС - ";
                    }
                    if (processed_types.Keys[pi] == EDoc550Type.DOC_TYPE_550_TRANSP_FILE_IN)
                    {
                        res_str += "    входящих трансп.архивов - ";
                    }
                    if (processed_types.Keys[pi] == EDoc550Type.DOC_TYPE_550_TRANSP_FILE_OUT)
                    {
                        res_str += "    исходящих трансп.архивов - ";
                    }
                    res_str += res_ind.ToString();
                    res_str += ";" + "\r\n";
                }
            }
            // The trailing blank line is added only when at least one line was written; with
            // nothing to report the result is an empty string.
            if (res_str != "")
            {
                res_str += "\r\n";
            }
            return res_str;
        }

        /// <summary>
        /// создание файлвоой резервной копии
        /// </summary>
        /// <param name="s_proc">парсер правила</param>
        /// <param name="rt_store">хранилище значений</param>
        /// <param name="dest_f_name">короткое имя назначения</param>
        /// <param name="path_to_copy">полный путь к прилетевшему файлу</param>
        /// <param name="dest_f_name_full_res">полный путь к файлу резервной копии</param>
        /// <returns></returns>
        protected bool create_reserve_copy(RCStrProcessor s_proc, RCRuntimeStore rt_store, string dest_f_name, string path_to_copy, 
            out string dest_f_name_full_res)
        {
            // Does nothing and returns false when result_secondary is not filled. Otherwise the
            // mask is resolved with rt_store and must give exactly one path whose directory
            // exists; either failure throws SystemException to the caller.
            dest_f_name_full_res = null;
            if (this.result_secondary.get_filled_text() != "")
            {
                //папка для резервных копий
                string[] dest_path_list = null;
                s_proc.fill_res_value(result_secondary, RCStrProcessor.EnStrProcType.STR_PROC_TYPE_N_ON_X,
                    0, rt_store, false);
                result_secondary.get_rt_values(out dest_path_list);
                if (dest_path_list.Length != 1)
                    throw new SystemException("Внутренняя ошибка выполнения правила");
                //
                string dest_dir = file_utils.get_directory_name(dest_path_list[0]);
                // Only the directory of the resolved path is used. The copy is always named
                // dest_f_name, so the file-name part of the mask is dropped.
                if (!Directory.Exists(dest_dir))
                {
                    throw new SystemException("Путь для выгрузки файлов не найден (проверте правильность указания папок выгрузки):"
                        + dest_dir);
                }
                //
                dest_f_name_full_res = Path.Combine(dest_dir, dest_f_name);
                try
                {
                    // An existing file is overwritten. The out path was already set above, so it
                    // stays set even when the copy fails, is logged and the method returns false.
                    File.Copy(path_to_copy, dest_f_name_full_res, true);
                    return true;
                }
                catch (Exception ex)
                {
                    new REvent(ex).log();
                }
            }
            return false;
        }

        /// <summary>
        /// Проверка возможности отключения функций системы, f - код системы
        /// </summary>
        /// <param name="db">БД</param>
        /// <param name="rcFeature">проверяемая фича</param>
        /// <returns></returns>
        internal bool checkAuthStop(PsDb db, CRAuthModel.ERCollOption rcFeature)
        {
            // Starts as true. It turns false only when the stored key decodes, its flags contain
            // the bit of rcFeature, the CRC of LicensedTo matches the decoded id, and the expiry
            // date is still ahead. An empty EncodedKey leaves it true.
            bool result = true;

            RCAuthConfig auth_conf = new RCLocalDbConfig(db).get_current_auth_config();
            //1. security support on?
            if (auth_conf.EncodedKey != "")
            {
                byte[] in_network_id_byte_array = null;
                DateTime expDate; byte flags;
                if (CRAuthModel.decode_key(auth_conf.EncodedKey, out in_network_id_byte_array, out expDate, out flags)
                    && ((flags & ((int)rcFeature)) > 0))
                {
                    result = false;
                }

                byte[] reference_crc;
                CRAuthModel.my_crc32(auth_conf.LicensedTo, out reference_crc);
                // This second check overrides the first: a CRC mismatch or a passed expiry date
                // puts the result back to true even when the feature bit is set.
                if (!CRAuthModel.compare_crc(reference_crc, in_network_id_byte_array) || (DateTime.Now >= expDate))
                {
                    result = true;
                }
            }
            return result;
        }
    }
}
