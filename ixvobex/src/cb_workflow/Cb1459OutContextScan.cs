/*
 * Takes outgoing bank receipt files under 1459, copies each into a per-run working folder and
 * registers it in the database. In send mode 2 it also collects them for test archives to EPVV.
 * The constructor reads the current 1459 config and builds a unique working folder; process_doc is
 * then called once per file, filling es_counter and the two cached path lists. The
 * send_epvv_test_* methods read those lists to sign the files, pack them into an inner archive and
 * an outer zip, record a row in s_1459_tr_files and send it. post_operation reports the counted
 * loads afterwards.
 */
using ICSharpCode.SharpZipLib.Zip;
using System;
using System.Collections.Generic;
using System.IO;
using ixvobex;

namespace cb_workflow
{
    /// <summary>
    /// Процесс обработки исходящих из Банка квитанций по 1459
    /// </summary>
    class Cb1459OutContextScan
    {
        /// <summary>
        /// One connection serves the config read in the constructor, the factory, the sequences and
        /// inserts in the send methods, and post_operation.
        /// </summary>
        protected PsDb db_conn = null;
        protected RCFts1459Config f_conf = null;
        /// <summary>
        /// Created for outgoing documents (DOC_OUT); it loads the receipts in process_doc and hands
        /// out the daily archive counter in get_next_arch_names.
        /// </summary>
        protected Doc1459DbFactory db_factory = null;



        //храним ссылки на файлы которые можно обработать и отправить в ЕПВВ с тестовыми архивами
        //по данным текущей загрузки
        protected List<string> cached_epvv_test_dt_kvits = new List<string>();
        //по данным текущей загрузки
        protected List<string> cached_epvv_test_sf_kvits = new List<string>();

        /// <summary>
        /// Number of documents that process_doc loaded into the database through this instance;
        /// post_operation reports it.
        /// </summary>
        private int es_counter = 0;
        /// <summary>
        /// Passed on to the database load and to the EPVV send. Value 2 makes process_doc cache
        /// receipts for test archives and stops post_operation from reporting.
        /// </summary>
        private UInt32 epvv_send_mode = 0;
        //рабочие каталоги для файлов
        //0-Основной
        protected string dir_out_fe = "";

        public Cb1459OutContextScan(UInt32 _epvv_send_mode, PsDb db_c, string prog_dir)
        {
            epvv_send_mode = _epvv_send_mode;
            db_conn = db_c;

            // The current 1459 config is read over the same connection that the factory later
            // uses.
            var db_conf = new RCLocalDbConfig(db_c);
            f_conf = db_conf.get_current_fts1459_config();
            init_dirs(prog_dir);

            db_factory = new Doc1459DbFactory(db_conn, EDocIOType.DOC_OUT);
        }

        /// <summary>
        /// Инициализация рабочих дирректорий
        /// </summary>
        /// <param name="_prog_data_dir"></param>
        protected void init_dirs(string _prog_data_dir)
        {
            // The GUID together with the second-precision timestamp below makes the working folder
            // name unique per instance, so two runs in the same second still get separate folders.
            string rnd_guid = base_utils.create_file_guid();
            // Paths are joined with a literal backslash, giving the layout
            // prog_dir\1459\out_fe\timestamp_guid.
            string tmp_dir = _prog_data_dir + "\\1459";

            string datetime_str = DateTime.Now.ToString("yyyy_MM_dd_HH_mm_ss_");

            //Подготовка временной папки
            if (!Directory.Exists(tmp_dir))
                Directory.CreateDirectory(tmp_dir);

            //Проверяем создание
            if (!Directory.Exists(tmp_dir))
                throw new SystemException("Не удалось инициализировать временную папку \"" + tmp_dir + "\"");
            //Подготовка каталога для первичного файла
            dir_out_fe = tmp_dir + "\\out_fe\\" + datetime_str + rnd_guid;
            Directory.CreateDirectory(dir_out_fe);
            // The Exists check turns a folder that still is not there into an exception, so
            // process_doc never copies into a missing folder.
            if (!Directory.Exists(dir_out_fe))
                throw new SystemException("Не удалось инициализировать временную папку \"" + dir_out_fe + "\"");

            // Cleanup of older run folders runs only after this run's folder exists. A cleanup
            // failure is only reported, so construction still succeeds.
            check_and_clear_old_cache_dirs(tmp_dir);
        }

        /// <summary>
        /// Очистка старых файлов рабочих дирректорий, которые не подчищались
        /// </summary>
        /// <param name="base_dir"></param>
        protected static void check_and_clear_old_cache_dirs(string base_dir)
        {
            string err_msg = "";
            // Removes out_fe subfolders older than the threshold 20 passed to file_utils; problems
            // come back in err_msg instead of an exception.
            file_utils.clear_subfolder_older(base_dir + "\\out_fe\\", 20, "", out err_msg);
            if (err_msg != "")
            {
                // A non-empty error only produces a warning event; nothing is thrown and
                // processing continues.
                new REvent(ELogLevel.UA_LOG_WARN, ELogType.UA_LOGT_SYSTEM, "Ошибка очистки временной папки для 1459",err_msg);
            }
        }

        /// <summary>
        /// Обработка входящего одиночного документа
        /// </summary>
        /// <param name="source_f_name">Файл на обработку</param>
        /// <param name="error_msg">Ошибка обработки</param>
        /// <param name="error_copy_file">Ошибка копирования файла</param>
        /// <returns>Признак успешной загрузки документа</returns>
        public bool process_doc(string source_f_name, out string error_msg, out bool error_copy_file)
        {
            // Outputs are set first so every return path leaves them defined. On a failed copy
            // error_msg stays empty and only error_copy_file tells the caller why.
            error_copy_file = false;
            error_msg = "";
            //Копируем файл в рабочий каталог для 1459
            string short_f_name = Path.GetFileName(source_f_name);
            // The copy keeps the source's short name. Because the copy overwrites, a second file
            // with the same name in this run replaces the first cached copy.
            string dest_f_path_1459_cache = dir_out_fe + "\\" + short_f_name;
            //Копируем файл в каталог кэша по 1459
            try
            {
                File.Copy(source_f_name, dest_f_path_1459_cache, true);
            }
            catch (Exception ec)
            {
                // The exception text is dropped; the caller learns only that the copy failed.
                error_copy_file = true;
                return false;
            }
            //Добавляем запись в БД, если всё нукжное не найдено, то будет выведена ошибка
            var doc_req = new Doc1459Requistes(dest_f_path_1459_cache, "");

            // && binds tighter than ||, so this rejects a file whose type is neither KVIT_FE nor
            // KVIT_FE_SF, and any file of size 0 whatever its type. Example: a KVIT_FE_SF file of
            // 0 bytes is rejected, while a KVIT_FE file of 10 bytes passes.
            if (doc_req.doc_type != EDoc1459InternalType.DOC_TYPE_1459_KVIT_FE
                && doc_req.doc_type != EDoc1459InternalType.DOC_TYPE_1459_KVIT_FE_SF
                || doc_req.f_size == 0L)
            {
                error_msg = "Формат имени файла не является исходящей квитанцией банка по 1459";
                return false;
            }
            //Загружаем документ из директории Out в БД, так как файла от ПЦ не ждём, обработка статуса 1 не сработает!
            if (db_factory.db_load_ko_kvit(doc_req, out error_msg, epvv_send_mode))
            {
                // Reached only after db_load_ko_kvit succeeded; on failure its error_msg is
                // returned as is. In mode 2 the cached copy, not the source, is queued by type for
                // the matching test archive method.
                if (epvv_send_mode == 2)
                {
                    if (doc_req.doc_type == EDoc1459InternalType.DOC_TYPE_1459_KVIT_FE)
                        cached_epvv_test_dt_kvits.Add(dest_f_path_1459_cache);
                    if (doc_req.doc_type == EDoc1459InternalType.DOC_TYPE_1459_KVIT_FE_SF)
                        cached_epvv_test_sf_kvits.Add(dest_f_path_1459_cache);
                }

                // Counted in every mode, but post_operation reports it only outside mode 2.
                es_counter++;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Проверка есть ли данные для отправки тестового архива
        /// </summary>
        /// <returns></returns>
        public bool has_test_epvv_out_kvits()
        {
            // The lists fill only in send mode 2, so in other modes this returns false.
            if (cached_epvv_test_sf_kvits.Count > 0 || cached_epvv_test_dt_kvits.Count > 0)
                return true;
            else
                return false;
        }

        /// <summary>
        /// Builds both archive names from one counter value. Example: counter 7 gives strNumCounter
        /// 007, so KESDT_ko_fil_yyyyMMdd_007.arj and ko_fil_yyMMdd_7.arj; the svk name uses the
        /// bare number. If both modes are true, the sf block overwrites the dt names; if neither is
        /// true, both names stay empty.
        /// </summary>
        protected void get_next_arch_names(DateTime proc_dt, string ko_numb, string fil_numb
            , out string poor_arch_name, out string svk_arch_name, out long new_count_val
            , bool gen_dt_mode, bool gen_sf_mode)
        {
            svk_arch_name = "";
            poor_arch_name = "";

            new_count_val = db_factory.get_tran_counter_next(proc_dt, gen_dt_mode, gen_sf_mode);
            // D3 pads to at least three digits but never truncates, so a counter of 1000 or above
            // yields four characters and the check below throws.
            string strNumCounter = new_count_val.ToString("D3");
            if (strNumCounter.Length > 3)
                throw new SystemException("Дневой счётчик для исходящих архивов переполнился!");

            if (gen_dt_mode)
            {
                poor_arch_name = "KESDT_" + ko_numb + "_" + fil_numb + "_" + proc_dt.ToString("yyyyMMdd")
                    + "_" + strNumCounter + ".arj";

                // Substring(2) on yyyyMMdd drops the first two year digits, leaving yyMMdd.
                svk_arch_name = ko_numb + "_" + fil_numb + "_"
                    + proc_dt.ToString("yyyyMMdd").Substring(2) + "_"
                    + new_count_val.ToString() + ".arj";
            }

            //Архив для файлов по 2648у-8у       
            if (gen_sf_mode)
            {
                // Same pattern as the dt names, with a KESSF_ prefix and an sf_ prefix for the svk
                // name.
                poor_arch_name = "KESSF_" + ko_numb + "_" + fil_numb + "_" + proc_dt.ToString("yyyyMMdd") + "_" + strNumCounter + ".arj";
                svk_arch_name = "sf_" + ko_numb + "_" + fil_numb + "_"
                    + proc_dt.ToString("yyyyMMdd").Substring(2) + "_"
                   + new_count_val.ToString() + ".arj";
            }
        }


        /// <summary>
        /// Reads the whole source into memory and writes it as a single zip entry named by the
        /// source's short name. Returns false, with the exception message in err_msg, on any
        /// failure.
        /// </summary>
        protected bool make_out_zip_file(string source_file, string dest_file, out string err_msg)
        {
            err_msg = "";
            try
            {
                var fsOut = new FileStream(dest_file, FileMode.Create, FileAccess.Write, FileShare.Read);

                byte[] data_bytes_task = File.ReadAllBytes(source_file);
                var zipStream = new ZipOutputStream(fsOut);

                var newEntry_task = new ZipEntry(Path.GetFileName(source_file));

                zipStream.PutNextEntry(newEntry_task);
                zipStream.Write(data_bytes_task, 0, data_bytes_task.Length);
                zipStream.CloseEntry();
                fsOut.Flush();
                // Close finishes the archive by writing its central directory; without it the zip
                // would not be readable.
                zipStream.Close();
            }
            catch (Exception e)
            {
                err_msg = "Ошибка упакавки в zip: " + e.Message;
                return false;
            }

            return true;
        }


        /// <summary>
        /// Builds and sends one test archive from the cached KVIT_FE receipts. Each file is signed
        /// into arch_out, and the folder is packed into the inner archive, which is signed again if
        /// sc_conf is set. That archive is wrapped in an outer zip, registered in s_1459_tr_files
        /// and passed to send_rfoiv_vpbr.
        /// </summary>
        public void send_epvv_test_dt_kvits(RCSignaContext sgn_context
                , string ko_numb
                , string fil_numb
                , RCSignaConf sc_conf
                , RCWorkContext wc)
        {
            // Nothing to send outside mode 2 or when no KVIT_FE receipt was loaded.
            if (cached_epvv_test_dt_kvits.Count == 0)
                return;
            if (cached_epvv_test_dt_kvits.Count > 1000)
            {
                // Keeps the first 1000 paths and drops the rest from the list itself. Example:
                // 1250 cached paths become 1000, and the warning is logged.
                cached_epvv_test_dt_kvits.RemoveRange(1000, cached_epvv_test_dt_kvits.Count - 1000);
                new REventContext(wc, ELogLevel.UA_LOG_WARN, "Для формирования тестового архива ЕПВВ по 1459 поддерживается не более 1000 ЭС на отправку..."
                   , "Для формирования тестового архива ЕПВВ по 1459 поддерживается не более 1000 ЭС на отправку,r" + "\n" +
                   "Остальные ЭС будут игнорированы!").log();
            }

            string arch_svk_name = "";
            string arch_poor_name = "";
            long new_count_val = 1;
            // One timestamp feeds the archive names, the dt_otch column and the send info, so all
            // three agree.
            DateTime dt_otch = DateTime.Now;
            // Only dt mode is set, so the KESDT_ name is produced and a counter value is taken.
            get_next_arch_names(dt_otch, ko_numb, fil_numb, out arch_poor_name, out arch_svk_name, out new_count_val, true, false);

            //Создаём внутренний архив основного формата. используется для создания обоих архивов
            string temp_dir_files = dir_out_fe + "\\arch_out\\";
            // This folder is shared with the sf method. It is deleted after packing, so the other
            // archive does not pick up these signed copies.
            Directory.CreateDirectory(temp_dir_files);



            foreach (var f_doc in cached_epvv_test_dt_kvits)
            {
                //Подписываем подписью конкретного ТБ
                string err_sgn = "";
                // sign_file throws when a file fails to sign, so its error text needs no check.
                sgn_context.sign_file(out err_sgn, f_doc, temp_dir_files + Path.GetFileName(f_doc), sc_conf, false);
            }
            //Создаём дважды подписанный архив, чтобы с пдписью KESRCODE
            string within_arch_name = base_utils.arch_files_dir(temp_dir_files, Path.Combine(dir_out_fe, arch_poor_name));
            //Подписываем внутренний архив
            string rr = "";
            // The inner archive is signed in place only when sc_conf is set; the per-file signing
            // above receives sc_conf either way.
            if (sc_conf != null)
                sgn_context.sign_file(out rr, within_arch_name, within_arch_name, sc_conf, false);
            //Удаляем временный каталог с подписанными файлами
            Directory.Delete(temp_dir_files, true);

            //Создаём внешний архив
            string epvv_tr_file_name = epvv_workflow.RCRFoivFactory.make_new_tr_arch_name(new epvv_workflow.EnRFoivCharterType("sz"), ko_numb, fil_numb);
            string epvv_outer_arch_name = Path.Combine(dir_out_fe, epvv_tr_file_name);

            string err_msg_epvv_arch = "";
            // The inner archive's size is measured here and later sent as internal_size, while
            // f_size in the row gets the outer zip's size.
            var arch_int_size_epvv = file_utils.get_file_size(within_arch_name, true, false);
            // The boolean result is not read; failure is detected through the error text.
            make_out_zip_file(within_arch_name, epvv_outer_arch_name, out err_msg_epvv_arch);
            if (err_msg_epvv_arch != "")
                throw new SystemException("Ошибка формирования zip-архива!");
            //Сохраняем в БД
            long tr_file_id = db_conn.get_seq_and_incr("s_1459_files_id_seq", true);
            // The row stores the outer zip path through :param01, the uppercased inner archive
            // name, tran_type 1, the counter, the outer size, gen_count 1 and the file count.
            var epvv_rr_arch_size = file_utils.get_file_size(epvv_outer_arch_name, true, false);
            //Сохраняем документ о транзите
            db_conn.do_command_query_par("INSERT INTO s_1459_tr_files(tr_file_id"
                + ", dt_create, dt_otch, f_path_cache, f_short_name, tran_type, cntr, f_size, gen_count, f_count, epvv_tr_file_name) VALUES("
                + tr_file_id
                + "," + sql_utils.DateTime_ToSqlDateTimeStr(DateTime.Now, true)
                + "," + sql_utils.DateTime_ToSqlDateStr(dt_otch, true)
                + ",:param01,"
                + sql_utils.StrVal(arch_poor_name.ToUpper()) + "," + 1.ToString() + ","
                + new_count_val.ToString() + ","
                + epvv_rr_arch_size.ToString()
                + ",1,"
                + cached_epvv_test_dt_kvits.Count.ToString()
                + "," + sql_utils.StrVal(epvv_tr_file_name) + ")"
                , new string[] { epvv_outer_arch_name }, true, true);

            //Отправляем сразу квитанцию в ЕПВВ
            string error_msg_epvv_dt = "";
            var rfoiv_ex_info = new epvv_workflow.RCRFoivExArchInfo();
            // The send info names the inner archive and carries the same dt_otch and file count as
            // the inserted row, marked as a test.
            rfoiv_ex_info.enclosed_arch_fname = arch_poor_name;
            rfoiv_ex_info.chapter_type = new epvv_workflow.EnRFoivCharterType("sz");
            rfoiv_ex_info.dt_otch = dt_otch;
            rfoiv_ex_info.file_numb = cached_epvv_test_dt_kvits.Count;
            rfoiv_ex_info.is_test = true;
            rfoiv_ex_info.internal_size = arch_int_size_epvv;
            //Ексли что то не так всё кинет по исключению !
            epvv_workflow.RCRFoivFactory.send_rfoiv_vpbr(db_conn, epvv_outer_arch_name, rfoiv_ex_info, ko_numb, fil_numb, epvv_send_mode, out error_msg_epvv_dt);
            // The text returned by send_rfoiv_vpbr is logged through the work context as both
            // title and detail.
            new REventContext(wc, error_msg_epvv_dt, error_msg_epvv_dt).log();
        }


        /// <summary>
        /// Follows the same flow as the dt method for the KVIT_FE_SF receipts. It differs in the sf
        /// naming and in writing has_sf_files as true in the inserted row.
        /// </summary>
        public void send_epvv_test_sf_kvits(RCSignaContext sgn_context
              , string ko_numb
              , string fil_numb
              , RCSignaConf sc_conf
              , RCWorkContext wc)
        {
            // Nothing to send outside mode 2 or when no KVIT_FE_SF receipt was loaded.
            if (cached_epvv_test_sf_kvits.Count == 0)
                return;
            if (cached_epvv_test_sf_kvits.Count > 1000)
            {
                // As in the dt method, only the first 1000 paths are kept and the rest are dropped
                // from the list.
                cached_epvv_test_sf_kvits.RemoveRange(1000, cached_epvv_test_sf_kvits.Count - 1000);
                new REventContext(wc, ELogLevel.UA_LOG_WARN, "Для формирования тестового архива ЕПВВ по 1459 поддерживается не более 1000 ЭС на отправку..."
                   , "Для формирования тестового архива ЕПВВ по 1459 поддерживается не более 1000 ЭС на отправку,r" + "\n" +
                   "Остальные ЭС будут игнорированы!").log();
            }

            string arch_svk_name = "";
            string arch_poor_name = "";
            long new_count_val = 1;
            DateTime dt_otch = DateTime.Now;
            // Only sf mode is set, so the names take the KESSF_ and sf_ forms.
            get_next_arch_names(dt_otch, ko_numb, fil_numb, out arch_poor_name, out arch_svk_name, out new_count_val, false, true);

            // Uses the same arch_out folder that the dt method removes after packing.
            Directory.CreateDirectory(dir_out_fe + "\\arch_out\\");
            foreach (var f_doc in cached_epvv_test_sf_kvits)
            {
                //Подписываем подписью конкретного ТБ
                string err_sgn = "";
                sgn_context.sign_file(out err_sgn, f_doc, dir_out_fe + "\\arch_out\\" + Path.GetFileName(f_doc), sc_conf, false);
            }
            //Создаём дважды подписанный архив, чтобы с пдписью KESRCODE
            string within_arch_name = base_utils.arch_files_dir(dir_out_fe + "\\arch_out\\", Path.Combine(dir_out_fe, arch_poor_name));
            //Подписываем внутренний архив
            string rr = "";
            if (sc_conf != null)
                sgn_context.sign_file(out rr, within_arch_name, within_arch_name, sc_conf, false);
            // Removing arch_out here keeps these signed copies out of any later archive.
            System.IO.Directory.Delete(dir_out_fe + "\\arch_out\\", true);

            //Создаём внешний архив
            string epvv_tr_file_name = epvv_workflow.RCRFoivFactory.make_new_tr_arch_name(new epvv_workflow.EnRFoivCharterType("sz"), ko_numb, fil_numb);
            string epvv_outer_arch_name = Path.Combine(dir_out_fe, epvv_tr_file_name);

            string err_msg_epvv_arch = "";
            // Size of the inner archive before zipping, sent later as internal_size.
            var arch_int_size_epvv = file_utils.get_file_size(within_arch_name, true, false);
            make_out_zip_file(within_arch_name, epvv_outer_arch_name, out err_msg_epvv_arch);
            if (err_msg_epvv_arch != "")
                throw new SystemException("Ошибка формирования zip-архива!");
            //Сохраняем в БД
            long tr_file_id = db_conn.get_seq_and_incr("s_1459_files_id_seq", true);
            // has_sf_files is written as true here, which marks this row as an sf archive, unlike
            // the dt insert.
            var epvv_rr_arch_size = file_utils.get_file_size(epvv_outer_arch_name, true, false);

            //Сохраняем документ о транзите
            db_conn.do_command_query_par("INSERT INTO s_1459_tr_files(tr_file_id"
                + ", dt_create, dt_otch, f_path_cache, f_short_name, tran_type, cntr, f_size, gen_count, f_count,has_sf_files , epvv_tr_file_name) VALUES("
                + tr_file_id
                + "," + sql_utils.DateTime_ToSqlDateTimeStr(DateTime.Now, true)
                + "," + sql_utils.DateTime_ToSqlDateStr(dt_otch, true)
                + ",:param01,"
                + sql_utils.StrVal(arch_poor_name.ToUpper()) + "," + 1.ToString() + ","
                + new_count_val.ToString() + ","
                + epvv_rr_arch_size.ToString()
                + ",1,"
                + cached_epvv_test_sf_kvits.Count.ToString()
                + ",true,"
                + sql_utils.StrVal(epvv_tr_file_name) + ")"
                , new string[] { epvv_outer_arch_name }, true, true);

            //Отправляем сразу квитанцию в ЕПВВ
            string error_msg_epvv_dt = "";
            var rfoiv_ex_info = new epvv_workflow.RCRFoivExArchInfo();
            rfoiv_ex_info.enclosed_arch_fname = arch_poor_name;
            rfoiv_ex_info.chapter_type = new epvv_workflow.EnRFoivCharterType("sz");
            rfoiv_ex_info.dt_otch = dt_otch;
            // This is the count after truncation to 1000, the same value stored in f_count.
            rfoiv_ex_info.file_numb = cached_epvv_test_sf_kvits.Count;
            rfoiv_ex_info.is_test = true;
            rfoiv_ex_info.internal_size = arch_int_size_epvv;
            //Если что то не так всё кинет по исключению !
            epvv_workflow.RCRFoivFactory.send_rfoiv_vpbr(db_conn, epvv_outer_arch_name, rfoiv_ex_info, ko_numb, fil_numb, epvv_send_mode, out error_msg_epvv_dt);
            // The send's returned text is logged through the work context as both title and
            // detail.
            new REventContext(wc, error_msg_epvv_dt, error_msg_epvv_dt).log();
        }

        public void send_notifications()
        {
        }


        /// <summary>
        /// Запись информации о поступлении входяжих файлов
        /// </summary>
        public void post_operation(out string info_message)
        {
            // The message stays empty when nothing was loaded or in mode 2.
            info_message = "";
            if (es_counter > 0 && epvv_send_mode!=2)
            {
                info_message
                    = "1459: загружено в систему - " + es_counter.ToString()
                    + " квитанций банка на отправку.";

                // The sequence value is discarded; only the increment of s_1459_abs_out_state_seq
                // happens here.
                db_conn.get_seq_and_incr("s_1459_abs_out_state_seq", true);
            }
        }
    }
}
