/*
 * Processes incoming receipt files: transport archives from the tax (FNSPS) or customs (FTSPS)
 * service, the FOIVTZ_ ZIP wrapper, and single UV/ERR receipts. Files queued by add_source_file
 * are taken one at a time from the head of source_files by unpack_tran: it unpacks them into a
 * per-run temporary folder, checks signatures when a signing context is given, registers receipt
 * cards through Doc4512DbFactory, and parses rejection receipts into note lists. unpack_tran_DA
 * does the same for archives whose files are already cached. send_notifyes then mails the
 * collected notes. get_result_files and get_runtime_errors hand back the produced files and
 * failures. post_operation bumps state sequences after the database factory reports changes.
 */
using ixvobex;
using System;
using System.Collections.Generic;
using System.Xml;
using System.IO;
using Npgsql;

namespace cb_workflow
{
	/// <summary>
	/// Holds the state of one incoming run. The per-run temp folder, the source queue, the result
	/// and error lists and the note lists are filled by the unpack methods and read afterwards by
	/// send_notifyes, get_result_files and get_runtime_errors. A new instance is needed per run
	/// because nothing here clears those lists.
	/// </summary>
	class Cb4512InContext
	{
        static public bool suspend_kvit_no_db_warning = false;
        
		/// <summary>
		/// Per-run working folder, set once by init_dirs in the form
		/// &lt;prog_dir&gt;\4512U\in_kvit\&lt;timestamp&gt;_&lt;guid&gt;. All extracted and
		/// verified files are written under it.
		/// </summary>
		String arch_tmp_dir = "";

		protected PsDb db_conn;
		protected RCFns4512Config f_config;
        /// <summary>
        /// Created for incoming documents (EDocIOType.DOC_IN). It reads receipt details, registers
        /// receipt cards, and exposes the state-change flags that post_operation reads.
        /// </summary>
        protected Doc4512DbFactory db_factory;

        protected RCWorkContext wc;

        //уведомления
		List<RCNotifyFns4512> notifyes = new List<RCNotifyFns4512>();

        /// <summary>
        /// Queue of input paths. unpack_tran always reads index 0 and removes it on exit. A FOIVTZ_
        /// ZIP puts its extracted files here, so they are handled on later calls.
        /// </summary>
        List<String> source_files = new List<String>(); // FNSXX_DTODAY.ARJ

        /// <summary>
        /// Parallel to err_result_files_messages: the catch blocks always add to both together, so
        /// the same index gives a failed file and its text in get_runtime_errors.
        /// </summary>
        List<String> err_result_files = new List<String>();
        List<string> err_result_files_messages = new List<string>();

        
        /// <summary>
        /// Per-file failures inside an archive (bad signature or unreadable receipt details). They
        /// have no input file to delete, unlike err_result_files.
        /// </summary>
        List<string> err_single_messages = new List<string>();

        //вх.квитки о недоставленных(не принятых) документах:  ФНС-ФТС документы(ES) и квитки по трансп.архивам: UV-UVERR
		//error_items_proc_summary - список подробностей обработки входящих файлов любого типа
		List<InFileNoteInfo> note_items_foiv_docs_errors = new List<InFileNoteInfo>();
		/// <summary>
		/// Holds notes for rejected archives (UV receipts not "принят" and ERR receipts), kept
		/// apart from note_items_foiv_docs_errors so send_notifyes can pick either list or both.
		/// </summary>
		List<InFileNoteInfo> note_items_uv_docs_errors = new List<InFileNoteInfo>();
		/// <summary>
		/// Summary lines for every processed archive and UV receipt. They go to
		/// NOTIFY_FNS_4512_IN_SUMMARY subscribers.
		/// </summary>
		List<In4512FileNoteInfo> note_all_items = new List<In4512FileNoteInfo>();

        //сохраненные уведомления на неизвестные для обработчика ошибки
        List<RCNotifyFns4512> rt_saved_notifyes = new List<RCNotifyFns4512>();

        /// <summary>
        /// Paths of successfully handled files, returned as a copy by get_result_files.
        /// </summary>
        List<String> result_files = new List<String>();

		/// <summary>
		/// The temp folders are created first, and a failure there throws SystemException before
		/// any configuration is read. The db factory is then bound to the same connection.
		/// </summary>
		public Cb4512InContext(PsDb db_c, String prog_dir, RCWorkContext _wc)
        {
			db_conn = db_c;

			init_dirs(prog_dir);

            wc = _wc;

            //читаем конфигурацию 
            f_config = new RCLocalDbConfig(db_c).get_current_fns4512_config();
            db_factory = new Doc4512DbFactory(db_conn, EDocIOType.DOC_IN);
        }

        /// <summary>
        /// Runs after processing. Each named sequence is incremented only if the factory reported a
        /// change of that kind during this run, so later readers of the sequence can see that
        /// in-work or archive states moved.
        /// </summary>
        public void post_operation()
        {
            if (db_factory.get_in_work_state_changed)
            {//устанавливаем дату-время изменения состояния следующему (4512websync)
                db_conn.get_seq_and_incr("f4512_inwork_state_seq", true);
            }
            if (db_factory.get_closed_state_changed)
            {//устанавливаем дату-время изменения состояния следующему (4512websync)
                db_conn.get_seq_and_incr("f4512_archive_state_seq", true);
            }
        }
		
		protected void init_dirs(String prog_dir)
        {
			// The GUID suffix keeps two runs started in the same second from sharing a folder.
			String rnd_sub_dir = base_utils.create_file_guid();
			String base_dir = prog_dir + "\\4512U";
			// Each level is created and then checked again, so a creation failure that raises no
			// exception still ends in an explicit SystemException naming the folder.
			if (!Directory.Exists(base_dir))
				Directory.CreateDirectory(base_dir);
			if (!Directory.Exists(base_dir))
				throw new System.SystemException("Не удалось инициализировать временную папку \"" + base_dir + "\"");
            
			base_dir += "\\in_kvit";
			if (!Directory.Exists(base_dir))
				Directory.CreateDirectory(base_dir);
			if (!Directory.Exists(base_dir))
				throw new System.SystemException("Не удалось инициализировать временную папку \"" + base_dir + "\"");
			
			// Example: a run at 2:05:09 PM gets a folder named like yyyy_MM_dd_14_05_09_<guid>
			// inside in_kvit.
			arch_tmp_dir = base_dir + "\\" + DateTime.Now.ToString("yyyy_MM_dd_HH_mm_ss_") + rnd_sub_dir;
            Directory.CreateDirectory(arch_tmp_dir);
			if (!Directory.Exists(arch_tmp_dir))
				throw new System.SystemException("Не удалось инициализировать временную папку \"" + arch_tmp_dir + "\"");

			//убиваем старые файлы и папки из кэша старше 7 дней 
			check_and_clear_old_cache_dirs(base_dir);	
        }

        /// <summary>
        /// Deletes subfolders of base_dir older than seven days via
        /// file_utils.clear_subfolder_older. Problems do not throw; they come back as text in
        /// clear_warn_msg and become a warning event.
        /// </summary>
        public static void check_and_clear_old_cache_dirs(String base_dir)
        {
            //убиваем старые файлы и папки из кэша старше N дней 
            String clear_warn_msg = "";
            file_utils.clear_subfolder_older(base_dir + "\\", 7, "", out clear_warn_msg);
            if (clear_warn_msg != "")
            {
                new REvent(ELogLevel.UA_LOG_WARN, ELogType.UA_LOGT_SYSTEM, "Ошибка очистки временной папки по 4512-У", clear_warn_msg);
            }
		}

        //по имени конкретного входящего уведомления(квитанции) определяем тип ES документа: EKKR, ESKR, EKVT или ESVT
        public static String get_es4_type_by_kvit_uv(String short_f_name)
        {
            String es4_type_ESVT = "ESVT";
            String es4_type_ESKR = "ESKR";
            String es4_type_EKVT = "EKVT";
            String es4_type_EKKR = "EKKR";
            String es4_type_UNKN = "UNKN"; //unknown type

            {
                // Uppercasing makes every prefix test below case-insensitive. A null name would
                // throw here.
                short_f_name = short_f_name.ToUpper();

                // For UV names the length test (> 7) ensures something follows the six-letter
                // prefix; for ERR names the test is > 9 for the seven-letter prefixes. An ERR name
                // of length 8 or 9 also enters the first block, but no UV prefix can match it, so
                // it ends as UNKN.
                if (short_f_name.StartsWith("UV") || short_f_name.StartsWith("ERR"))
                {
                    if (short_f_name.Length > 7)
                    {
                        if (short_f_name.StartsWith("UVPSEI"))
                            return es4_type_ESVT;
                        if (short_f_name.StartsWith("UVPSKR"))
                            return es4_type_ESKR;
                        if (short_f_name.StartsWith("UVDCEI"))
                            return es4_type_EKVT;
                        if (short_f_name.StartsWith("UVDCKR"))
                            return es4_type_EKKR;
                    }
                    if (short_f_name.Length > 9)
                    {
                        if (short_f_name.StartsWith("ERRPSEI"))
                            return es4_type_ESVT;
                        if (short_f_name.StartsWith("ERRPSKR"))
                            return es4_type_ESKR;
                        if (short_f_name.StartsWith("ERRDCEI"))
                            return es4_type_EKVT;
                        if (short_f_name.StartsWith("ERRDCKR"))
                            return es4_type_EKKR;
                    }
                }

                // Every prefix in this list has 'S' or 'C' as its second letter. So any name
                // longer than 22 characters here always returns one of the four ES types, and
                // shorter names fall through to UNKN.
                if (short_f_name.StartsWith("FC") || short_f_name.StartsWith("EC") || short_f_name.StartsWith("FS") || short_f_name.StartsWith("ES") || short_f_name.StartsWith("NS") || short_f_name.StartsWith("NC"))
                {
                    if (short_f_name.Length > 22)
                    {
                        // The type is decided by two letters: index 1 ('S' or 'C') and index 21
                        // (the 22nd character). Example: "FS" followed by 19 characters, then '5',
                        // then more characters gives ESKR; with '3' in that place it gives ESVT.
                        char c_2 = short_f_name[1];
                        char c_22 = short_f_name[21];
                        //VR_NOM
                        if (c_2 == 'S') //'S'
                        {
                            if (c_22 == '5' || c_22 == '6') //5 или 6
                                return es4_type_ESKR;
                        }
                        if (c_2 == 'S' && (c_22 != '5' && c_22 != '6'))
                            return es4_type_ESVT;
                        //
                        if (c_2 == 'C') //'C'
                        {
                            if (c_22 == '5' || c_22 == '6') //5 или 6
                                return es4_type_EKKR;
                        }
                        if (c_2 == 'C' && (c_22 != '5' && c_22 != '6'))
                            return es4_type_EKVT;
                    }
                }
            }
            return es4_type_UNKN;
        }

        //добавляем исходный файл на обработку (или два файла - оба являются квитками)
        public bool add_source_file(String input_file, out String err_txt1)
        {
            // Only the name is checked; the file is not opened. Accepted names go to the back of
            // source_files, and unpack_tran takes them in order.
            err_txt1 = "";
            bool is_good_f_name = false;

            // The extension is compared in lower case and the name in upper case, so both checks
            // ignore case.
            String f_ext = Path.GetExtension(input_file);
            String f_name = Path.GetFileName(input_file).ToUpper();

            // ZIP - формат 2015г., ARJ - формат 2020г.
            if (f_ext.ToLower() == ".zip" && f_name.Length == 55 && f_name.StartsWith("FOIVTZ_"))
            {
                source_files.Add(input_file);
                is_good_f_name = true;
            }
            else if (f_ext.ToLower() == ".arj")
            {
                if (f_name.IndexOf("FNSPS") == 0 || f_name.IndexOf("FTSPS") == 0)
                {
                    source_files.Add(input_file);
                    is_good_f_name = true;
                }
            }
            else if (f_name.IndexOf("UVDC") == 0 || f_name.IndexOf("UVPS") == 0)
            {
                source_files.Add(input_file);
                is_good_f_name = true;
            }

            if (!is_good_f_name)
                err_txt1 = " неизвестный формат имени файла!";

            return is_good_f_name;
        }

        //парсим xml файлы квитанций
        protected bool parse_uv_cb(String full_f_path, out String err_txt)
        {
            // err_txt receives the receipt's result text even when it is accepted.
            // check_if_uvtr_errors puts that text into the summary note in both cases.
            err_txt = "";
            bool f_ok = true;
            try
            {
                XmlDocument doc = new XmlDocument();
                doc.Load(full_f_path);
                XmlNodeList nodeList;
                XmlNode root;

                // Only the first REZ_ARH element counts. Its text is trimmed and lowercased, so
                // "Принят " also counts as accepted, and any other value is returned as the error
                // text.
                nodeList = doc.GetElementsByTagName("REZ_ARH");
                if (nodeList.Count > 0)
                {
                    //читаем первый элемент
                    root = nodeList[0];
                    err_txt = root.InnerText.Trim().ToLower();
                    if (err_txt != "принят")
                        f_ok = false;
                }
                else
                {
                    f_ok = false;
                    err_txt = "не могу загрузить параметр 'REZ_ARH'!";
                }
            }
            catch (System.SystemException e)
            {
                f_ok = false;
                err_txt = e.Message;
            }
            return f_ok;
        }
        //парсим xml файлы квитанций
        protected bool parse_uv_foiv(String full_f_path, out String err_txt)
        {
            // Builds err_txt from all ERR_REC elements in the document. Each one contributes its
            // KOD_ERR and NAM_ERR child values.
            err_txt = "";
            bool f_exist = false;

            try
            {
                XmlDocument doc = new XmlDocument();
                doc.Load(full_f_path);
                XmlNodeList nodeList;
                XmlNode root;

                nodeList = doc.GetElementsByTagName("ERR_REC");
                //читаем 1 или несколько сообщений об ошибках, они нам понадобятся для ввода в БД и в момент выдачи окончательной квитанции
                for (int i = 0; i < nodeList.Count; i++)
                {
                    root = nodeList[i];
                    String s_kod_err = "";
                    String s_nam_err = "";

                    // Only element children are read, so whitespace and comment nodes are skipped.
                    // A record missing KOD_ERR or NAM_ERR still adds a line with an empty part.
                    for (int j = 0; j < root.ChildNodes.Count; j++)
                    {
                        if (root.ChildNodes[j].NodeType == XmlNodeType.Element)
                        {
                            XmlElement el = (XmlElement)root.ChildNodes[j];

                            String s_value = el.InnerText;
                            if (el.Name == "KOD_ERR")
                                s_kod_err = s_value.Trim();
                            if (el.Name == "NAM_ERR")
                                s_nam_err = s_value.Trim();
                        }
                    }

                    //выделяем инфо об ошибках в отдельный список (для последующего уведомления)
                    if (err_txt != "")
                        err_txt += "\r\n   "; //список с переводом строк 
                    err_txt += "Код ошибки:" + s_kod_err + " - ";
                    err_txt += s_nam_err;
                }
            }
            catch (System.SystemException e)
            {
                f_exist = false;
                err_txt = e.Message;
            }
            return f_exist;
        }

        //проверяем и обрабатываем файла уведомления об ошибке одиночного xml-файла (закрывающего документы)
        public void check_if_foiv_errors(String full_f_path, bool from_fns, bool from_fts, String foiv_tran_name)
        {
            // Only names starting with ES or EC are handled; any other file is ignored here. A
            // note is added whenever parse_uv_foiv returns false.
            String err_txt = "";
            String short_f_name = Path.GetFileName(full_f_path).ToUpper();

            if (short_f_name.IndexOf("ES") == 0 || short_f_name.IndexOf("EC") == 0)
            {
                if (!parse_uv_foiv(full_f_path, out err_txt))
                {
                    InFileNoteInfo note_item = new InFileNoteInfo();
                    note_item.dest_f_path = "";
                    note_item.short_f_name = short_f_name;
                    note_item.st_doc_type = "Уведомление (";
                    // FNS takes precedence over FTS. If neither flag is set, the type text ends up
                    // as "Уведомление () об отказе...".
                    if (from_fns)
                        note_item.st_doc_type += "ФНС";
                    else
                    {
                        if (from_fts)
                            note_item.st_doc_type += "ФТС";
                    }
                    note_item.st_doc_type += ") об отказе в принятии отправленного эл.документа";
                    // The name of the rejected outgoing document is rebuilt by replacing the first
                    // letter: "ES…" becomes "PS…" and "EC…" becomes "DC…".
                    if (short_f_name[1] == 'S')
                        note_item.source_doc_short_f_name = "P" + short_f_name.Substring(1);
                    if (short_f_name[1] == 'C')
                        note_item.source_doc_short_f_name = "D" + short_f_name.Substring(1);                    
                    note_item.error_message = "Принята квитанция об ошибке с информацией:" + err_txt;

                    note_items_foiv_docs_errors.Add(note_item);
                }
            }
        }
        //проверяем и обрабатываем файла УВЕДОМЛЕНИЯ об ошибке трансп.архива из ЗАРХИВИРОВАННЫХ файлов 
        public void check_if_uvtr_errors(String full_f_path, bool from_fns, bool from_fts, String foiv_tran_name="")
        {
            // Handles two receipt families: UVPS/UVDC archive results and ERRPS/ERRDC error lists.
            // A name matching neither adds nothing.
            String err_txt = "";
            String short_f_name = Path.GetFileName(full_f_path).ToUpper();

            if (short_f_name.IndexOf("UVPS") == 0 || short_f_name.IndexOf("UVDC") == 0)
            {
                if (!parse_uv_cb(full_f_path, out err_txt))
                {
                    InFileNoteInfo note_item = new InFileNoteInfo();
                    note_item.dest_f_path = "";
                    note_item.short_f_name = short_f_name;
                    note_item.st_doc_type = "Уведомление (ЦБ) об отказе в принятии отправленного архива";
                    // Dropping the "UV" prefix gives the archive the receipt refers to. Example:
                    // "UVPS123.XML" becomes "PS123.XML".
                    note_item.source_doc_short_f_name = short_f_name.Substring(2);
                    note_item.error_message = "Принята квитанция об ошибке c текстом:" + err_txt;
                    
                    note_items_uv_docs_errors.Add(note_item);
                }


                //всегда!! делаем уведомление в почту
                note_all_items.Add(new In4512FileNoteInfo("Получено уведомление ЦБ о принятии отправленного архива - " +
                    Path.GetFileName(full_f_path) + ", результат - " + err_txt));
            }

            // For ERR receipts the summary note is added only inside the failure branch, unlike UV
            // receipts, which always get one.
            if (short_f_name.IndexOf("ERRPS") == 0 || short_f_name.IndexOf("ERRDC") == 0)
            {
                if (!parse_uv_foiv(full_f_path, out err_txt))
                {
                    InFileNoteInfo note_item = new InFileNoteInfo();
                    note_item.dest_f_path = "";
                    note_item.short_f_name = short_f_name;
                    note_item.st_doc_type = "Уведомление (";
                    if (from_fns)
                        note_item.st_doc_type += "ФНС";
                    else
                    {
                        if (from_fts)
                            note_item.st_doc_type += "ФТС";
                    }
                    note_item.st_doc_type += ") об отказе в принятии отправленного архива";
                    // Dropping "ERR" gives the archive name. Example: "ERRDC55.XML" becomes
                    // "DC55.XML".
                    note_item.source_doc_short_f_name = short_f_name.Substring(3);
                    note_item.error_message = "Принята квитанция об ошибке с информацией:" + err_txt;

                    note_items_uv_docs_errors.Add(note_item);

                    //всегда!! делаем уведомление в почту
                    note_all_items.Add(new In4512FileNoteInfo("Получено " + note_item.st_doc_type + " - " + Path.GetFileName(full_f_path) + " - " + err_txt));
                }
            }
        }

        //распаковка полученных архивных файлов (если пришла транспортная квитанция, то ничего не распаковывается, но document может быть 2)
        public bool unpack_tran_DA(DeltaArchElem arch_elem, out List<CbDocEvtParams> _docs,
            RCWorkContext _wc
            )
        {
            // Works on an archive that has already been unpacked into the local cache, so no
            // extraction or signature check happens here. It returns false without recording an
            // error when the element lists no files or a cached file is missing. Otherwise it
            // returns true, even if processing failed and was caught.
            _docs = new List<CbDocEvtParams>();
            if (arch_elem.es_files_pathes.Count == 0)
                return false; //не ошибка, просто пишем лог

            for (int i = 0; i < arch_elem.es_files_pathes.Count; i++)
            {
                // All cached files are checked before any of them is processed. One missing file
                // flags the element in the database and stops the whole archive.
                if (!File.Exists(arch_elem.es_files_pathes[i]))
                {
                    arch_elem.set_error_missing_flags(db_conn);
                    new REvent(ELogLevel.UA_LOG_ERROR, ELogType.UA_LOGT_SYSTEM,
                            "Не найден файл в локальном кэше - " + arch_elem.es_files_short_names[i],
                            "Не найден файл в локальном кэше - " + arch_elem.es_files_pathes[i]).log();
                    return false;
                }
            }
            
            String f_name = Path.GetFileName(arch_elem.arch_short_f_name).ToUpper();
            String f_ext = Path.GetExtension(arch_elem.arch_cache_path).ToUpper();
            List<String> list_err_files1 = new List<String>(); //список файлов-ошибок, для которых нет криптопровайдера
            List<String> list_err_files_descr = new List<String>(); //список ошибок, содержащихся в файлах выше

            // The SMTP notification config is read once up front because both the success path and
            // the catch block consult noter_on.
            RCSmtpNoterConfig noter_cfg = new RCLocalDbConfig(db_conn).get_current_smtp_noter_config();

            bool from_fns = false;
            bool from_fts = false;
            try
            {
                from_fns = (f_name.IndexOf("FNSPS") == 0);
                from_fts = (f_name.IndexOf("FTSPS") == 0);

                //значит это вх.транспортный ARJ
                if (f_ext == ".ARJ" && (from_fns || from_fts))
                {
                    List<String> fset = arch_elem.es_files_pathes;
                    List<String> fname_list_work = new List<String>();

                    //распакованные файлы список
                    for (int i = 0; i < fset.Count; i++)
                    {
                        //оформляем имя для txt-квиточка из КА (файл с ошибоками должен отбиваться от остальных файлов)
                        String full_f_path = fset[i];
                        String short_f_path = Path.GetFileName(full_f_path);
                        
                        // Files starting with ERR are left out of the summary file list, but they
                        // still pass through both receipt checks below.
                        if (short_f_path.IndexOf("ERR") != 0)
                            fname_list_work.Add(short_f_path);

                        //«Получено квитанционное сообщение ФНС о полученном сообщении Налогоплательщика»:
                        check_if_uvtr_errors(full_f_path, from_fns, from_fts, f_name);

                        //text-КА транспортному сообщению ФНС с элФД(ES)
                        check_if_foiv_errors(full_f_path, from_fns, from_fts, f_name);
                        
                        //отмечаем информацию о входящем УВ0-сообщении в дополнительной таблице (если включен режим)
                        CbDocEvtParams params_;
                        // When the 4512 GUI mode is on, a file whose receipt details cannot be
                        // read is listed as failed and skipped. It then gets no database card, no
                        // entry in result_files and no document event.
                        if (TrGlobal.get_user_data().is_4512gui_avail())
                        {
                            String user_txt_errs = "";
                            Doc4512Requistes dr_specs = db_factory.read_incoming_qvit_specs(fset[i], f_name, out user_txt_errs);
                            if (dr_specs == null)
                            {
                                err_single_messages.Add("Ошибка обработки - " + Path.GetFileName(fset[i]) + ": " + user_txt_errs);
                                list_err_files1.Add(fset[i]);
                                list_err_files_descr.Add(user_txt_errs);
                                continue;
                            }
                            //пишем в БД карточку уведомления и устанавливаем триггер для последующей выдачи в ЦРПТ
                            db_factory.register_inkvit_file_db(dr_specs);
                        }

                        result_files.Add(fset[i]);

                        _docs.Add(params_ = new CbDocEvtParams("", fset[i], f_name, EDocIOType.DOC_IN, -1, 0, -1, -1, false));
                        // Capacity is the total number of cached files, including any skipped
                        // above.
                        params_.conv_file_capacity = fset.Count;
                    }

                    //всегда уведомляем с итогом обработки вх.архива
                    if (fname_list_work.Count > 0)
                    {
                        if (from_fns)
                            note_all_items.Add(new In4512FileNoteInfo("Получен архивный файл ФНС с квитанциями - " +
                                f_name, fname_list_work));
                        if (from_fts)
                            note_all_items.Add(new In4512FileNoteInfo("Получен архивный файл ФТС с квитанциями - " +
                                f_name, fname_list_work));
                    }

                    //всегда уведомляем о недоставленых через почту
                    if (list_err_files1.Count > 0 && noter_cfg.noter_on)
                    {
                        // The mail text names the archive element being processed.
                        String str_tmp = "При обработке трансп. архива " + Path.GetFileName(arch_elem.arch_short_f_name) +
                            " следующие файлы не были обработаны из за ошибок проверки подписи либо проверки формата:\r\n";
                        // Numbers the failed files from 1, each followed by its description.
                        // list_err_files_descr is filled in step with list_err_files1, so the
                        // indexes match.
                        for (int i = 0; i < list_err_files1.Count; i++)
                        {
                            str_tmp += "  " + (i + 1).ToString() + "." + Path.GetFileName(list_err_files1[i]) + " " + list_err_files_descr[i] + "\r\n";
                        }

                        // Each IN_ERR subscriber gets its own copy with the failed files attached.
                        // The copies are mailed later by send_notifyes, not here.
                        for (int i = 0; i < notifyes.Count; i++)
                        {
                            RCNotifyFns4512 notif_work = notifyes[i];
                            if (notif_work != null && notif_work.not_sub_type == RCNotify4512Type.NOTIFY_FNS_4512_IN_ERR)
                            {
                                RCNotifyFns4512 saved_notyf = new RCNotifyFns4512(notif_work);
                                saved_notyf.backup_files_list(list_err_files1, str_tmp, 
                                    Path.GetFileNameWithoutExtension(arch_elem.arch_short_f_name), "");
                                rt_saved_notifyes.Add(saved_notyf);
                            }
                        }
                    }
                }
                else
                {
                    return false; //не сохранили файл, просто пишем лог
                }
            }
            catch (Exception e)
            {
                // The archive's cache path is recorded with its message. get_runtime_errors later
                // adds it to the caller's delete list.
                err_result_files.Add(arch_elem.arch_cache_path);
                String str_err1 = "Ошибка обработки вх.файла " + Path.GetFileName(arch_elem.arch_cache_path) + ": " + e.Message;
                err_result_files_messages.Add(str_err1);
                // Error mail is queued only when notifications are on and the rule is not
                // temporary.
                if (noter_cfg.noter_on && !_wc.get_rule_is_temporary())
                {
                    for (int i = 0; i < notifyes.Count; i++)
                    {
                        RCNotifyFns4512 notif_work = notifyes[i];
                        if (notif_work != null && notif_work.not_sub_type == RCNotify4512Type.NOTIFY_FNS_4512_IN_ERR)
                        {
                            RCNotifyFns4512 saved_notyf = new RCNotifyFns4512(notif_work);
                            List<String> err_files_list = new List<string>();
                            err_files_list.Add(arch_elem.arch_cache_path);
                            saved_notyf.backup_files_list(err_files_list, str_err1, "", "");
                            rt_saved_notifyes.Add(saved_notyf);
                        }
                    }
                }
            }

            return true;
        }

        //распаковка во временную папку арихива со вложениями 
        protected void extract_zip_to_dir(String dir_tmp, String source_f_path, out List<String> added_files)
        {
            added_files = new List<String>();
            dir_tmp += "\\unzip\\";
            Directory.CreateDirectory(dir_tmp);

            CRMyArj arj_obj = new CRMyArj(source_f_path, true);
            
            //распаковка во временную папку как Zip-6.0
            arj_obj.get_f_names(out added_files, true);
            // Each entry's resolved path must lie strictly inside the unzip folder. Example: an
            // entry "..\x.xml" resolves to dir_tmp\x.xml, outside the folder, so the method throws
            // before writing anything for it.
            String base_full_dir = Path.GetFullPath(dir_tmp);
            for (int i = 0; i < arj_obj.get_count(); i++)
            {
                String entry_name = added_files[i];
                added_files[i] = dir_tmp + entry_name;
                String target_full_path = Path.GetFullPath(added_files[i]);
                if (!target_full_path.StartsWith(base_full_dir, StringComparison.OrdinalIgnoreCase) ||
                    target_full_path.Length <= base_full_dir.Length)
                    throw new Exception("недопустимое имя файла в архиве: " + entry_name);
                arj_obj.extract_file_by_num(i, added_files[i]);
            }
            // An empty archive throws after the loop, and the caller's catch treats it as a failed
            // input file.
            if (added_files.Count == 0)
                throw new Exception("архив не содержит файлов");
        }

        //распаковываем и проверяем подпись для транспортного файла положенного в input, метод считает что идет установка транспортного архива
        public bool unpack_tran(RCSignaContext sign_context, RCSignaContact sign_contact, 
            out List<CbDocEvtParams> _docs,
            RCWorkContext _wc
            )
        {
            // Processes only the head of source_files and always removes it at the end, even after
            // a caught exception. Callers repeat the call until it returns false, which happens
            // only when the queue is empty.
            _docs = new List<CbDocEvtParams>();
            if (source_files.Count == 0)
                return false; //не ошибка, просто пишем лог

            String f_name = Path.GetFileName(source_files[0]).ToUpper();
            String f_ext = Path.GetExtension(source_files[0]).ToUpper();
            List<String> list_err_files1 = new List<String>(); //список файлов-ошибок, для которых нет криптопровайдера
            List<String> list_err_files_descr = new List<String>(); //список ошибок, содержащихся в файлах выше

            RCSmtpNoterConfig noter_cfg = new RCLocalDbConfig(db_conn).get_current_smtp_noter_config();

            bool from_fns = false;
            bool from_fts = false;
            try
            {
                // A FOIVTZ_ ZIP is replaced at index 0 by its first extracted file, and the other
                // entries join the queue. From here on, f_name and any error message refer to that
                // extracted file, not the ZIP.
                if (f_name.Length == 55 && f_ext == ".ZIP" && f_name.StartsWith("FOIVTZ_"))
                {
                    List<String> added_fs = new List<String>();
                    extract_zip_to_dir(arch_tmp_dir, source_files[0], out added_fs);
                    source_files[0] = added_fs[0];
                    for (int i = 1; i < added_fs.Count; i++)
                    {
                        source_files.Add(added_fs[i]);
                    }
                    f_name = Path.GetFileName(source_files[0]).ToUpper();
                    f_ext = Path.GetExtension(source_files[0]).ToUpper();

                    String ev_adr = "Обработка входящего архива RФОИВ - " + f_name;
                    String ev_det = f_name + "\r\nСодержимое архива:\r\n";
                    for (int i = 0; i < added_fs.Count; i++)
                    {
                        ev_det += "    " + Path.GetFileName(added_fs[i]) + "\r\n";
                    }
                    new REventContext(wc, ev_adr, ev_det).log();
                }

                // default_path is where the verified (or copied) file is written. File.Copy throws
                // if a file of that name already exists in the run folder, and the catch below
                // records it as a failed input.
                String default_path = Path.Combine(arch_tmp_dir, f_name);

                //проверка подписи для транспортного ARJ-файла
                String s_exc = "";
                if (sign_context != null)
                {
                    // With a signing context, the check writes the verified content to
                    // default_path and reports failure through s_exc. That text is rethrown so the
                    // whole input counts as failed.
                    if (!sign_context.check_file_KA_no_exc(out s_exc, source_files[0], default_path, sign_contact.get_s_conf_ptr()))
                        throw new Exception(s_exc);
                }
                else
                {
                    File.Copy(source_files[0], default_path);
                }

                // The origin is taken from the name after any ZIP expansion. It decides the ARJ
                // branch and the ФНС/ФТС wording in the notes.
                from_fns = (f_name.IndexOf("FNSPS") == 0);
                from_fts = (f_name.IndexOf("FTSPS") == 0);

                //значит это вх.транспортный ARJ
                if (f_ext == ".ARJ" && (from_fns || from_fts))
                {
                    List<String> fset = new List<String>();
                    CRMyArj arj_obj = new CRMyArj(default_path, true);
                    List<String> entr_list = new List<String>();
                    arj_obj.get_f_names(out entr_list, true);
                    if (entr_list.Count == 0)
                        throw new Exception("архив не содержит файлов");
                    for (int i = 0; i < entr_list.Count; i++)
                    {
                        // Entries are flattened to their file names. If a name already exists in
                        // the run folder, the entry goes into a fresh GUID subfolder so it does
                        // not overwrite the earlier file.
                        String new_path = arch_tmp_dir + "\\" + Path.GetFileName(entr_list[i]);
                        if (File.Exists(new_path))
                        {
                            new_path = arch_tmp_dir + "\\" + base_utils.create_file_guid() + "\\";
                            Directory.CreateDirectory(new_path);
                            new_path += Path.GetFileName(entr_list[i]);
                        }
                        arj_obj.extract_file_by_num(i, new_path);
                        fset.Add(new_path);
                    }
                    // The verified ARJ copy is no longer needed once every entry has been
                    // extracted.
                    File.Delete(default_path);

                    //распакованные файлы список
                    List<String> fname_list_work = new List<String>();

                    arj_obj.dispose(); //снимаем флаг блокировки!!!

                    for (int i = 0; i < fset.Count; i++)
                    {
                        //проверка на соответствие ключу подписи для каждого файла транспортного ARJ-архива!!!
                        bool f_ok = true;
                        if (sign_context != null)
                        {
                            // Each inner file is verified again in place (same input and output
                            // path). A failure skips that file but not the rest of the archive.
                            f_ok = sign_context.check_file_KA_no_exc(out s_exc, fset[i], fset[i], sign_contact.get_s_conf_ptr());
                        }
                        if (!f_ok)
                        {
                            //сообщаемо об ошибке и кладем файл с ошибкой в специальный список
                            err_single_messages.Add("Ошибка проверки подписи для файла внутри архива " + Path.GetFileName(fset[i]) + " : " + s_exc);
                            list_err_files1.Add(fset[i]);
                            list_err_files_descr.Add("ошибка проверки подписи");

                            continue;
                        }

                        //оформляем имя для txt-квиточка из КА (файл с ошибоками должен отбиваться от остальных файлов)
                        String full_f_path = fset[i];
                        String short_f_path = Path.GetFileName(full_f_path);
                        
                        if (short_f_path.IndexOf("ERR") != 0)
                            fname_list_work.Add(short_f_path);

                        //«Получено квитанционное сообщение ФНС о полученном сообщении Налогоплательщика»:

                        check_if_uvtr_errors(full_f_path, from_fns, from_fts, f_name);

                        //text-КА транспортному сообщению ФНС с элФД(ES)
                        check_if_foiv_errors(full_f_path, from_fns, from_fts, f_name);
                        
                        //отмечаем информацию о входящем УВ0-сообщении в дополнительной таблице (если включен режим)
                        CbDocEvtParams params_;
                        if (TrGlobal.get_user_data().is_4512gui_avail())
                        {
                            String user_txt_errs = "";
                            Doc4512Requistes dr_specs = db_factory.read_incoming_qvit_specs(fset[i], f_name, out user_txt_errs);
                            if (dr_specs == null)
                            {
                                err_single_messages.Add("Ошибка обработки - " + Path.GetFileName(fset[i]) + ": " + user_txt_errs);
                                list_err_files1.Add(fset[i]);
                                list_err_files_descr.Add(user_txt_errs);
                                continue;
                            }
                            //пишем в БД карточку уведомления и устанавливаем триггер для последующей выдачи в ЦРПТ
                            db_factory.register_inkvit_file_db(dr_specs);
                        }

                        result_files.Add(fset[i]);

                        _docs.Add(params_ = new CbDocEvtParams("", fset[i], f_name, EDocIOType.DOC_IN, -1, 0, -1, -1, false));
                        // Unlike unpack_tran_DA, capacity here is the number of archive entries,
                        // including files that failed verification or detail reading.
                        params_.conv_file_capacity = entr_list.Count;
                    }

                    //всегда уведомляем с итогом обработки вх.архива
                    if (fname_list_work.Count > 0)
                    {
                        if (from_fns)
                            note_all_items.Add(new In4512FileNoteInfo("Получен архивный файл ФНС с квитанциями - " +
                                f_name, fname_list_work));
                        if (from_fts)
                            note_all_items.Add(new In4512FileNoteInfo("Получен архивный файл ФТС с квитанциями - " +
                                f_name, fname_list_work));
                    }

                    //всегда уведомляем о недоставленых через почту
                    if (list_err_files1.Count > 0 && noter_cfg.noter_on)
                    {
                        // The mail text names the input file at the head of the queue.
                        String str_tmp = "При обработке трансп. архива " + Path.GetFileName(source_files[0]) + 
                            " следующие файлы не были обработаны из за ошибок проверки подписи либо проверки формата:\r\n";
                        for (int i = 0; i < list_err_files1.Count; i++)
                        {
                            str_tmp += "  " + (i + 1).ToString() + "." + Path.GetFileName(list_err_files1[i]) +  " " + list_err_files_descr[i] + "\r\n";
                        }

                        for (int i = 0; i < notifyes.Count; i++)
                        {
                            RCNotifyFns4512 notif_work = notifyes[i];
                            if (notif_work != null && notif_work.not_sub_type == RCNotify4512Type.NOTIFY_FNS_4512_IN_ERR)
                            {
                                RCNotifyFns4512 saved_notyf = new RCNotifyFns4512(notif_work);
                                saved_notyf.backup_files_list(list_err_files1, str_tmp, 
                                    Path.GetFileNameWithoutExtension(source_files[0]), "");
                                rt_saved_notifyes.Add(saved_notyf);

                            }
                        }
                    }
                }
                else
                {
                    //значит это отдельная трансп.квитанция в формате CAdES-BES-xml и её отправляем в input 


                    //записываем дополнительные свойства входящих уведомлений о том, что не получилось отправить или ...
                    if (TrGlobal.get_user_data().is_4512gui_avail())
                    {
                        String user_txt_errs = "";
                        Doc4512Requistes dr_specs = db_factory.read_incoming_qvit_specs(default_path, "", out user_txt_errs);
                        if (user_txt_errs != "")
                            throw new SystemException(user_txt_errs);
                        //пишем в БД карточку уведомления и устанавливаем триггер для последующей выдачи в ЦРПТ
                        db_factory.register_inkvit_file_db(dr_specs);
                    }

                    // The origin flags are passed as false here, so an ERR receipt handled on this
                    // path gets an empty origin in its note text.
                    check_if_uvtr_errors(default_path, false, false, "");

                    result_files.Add(default_path);
                }
            }
            catch (Exception e)
            {
                // source_files[0] is still the current input at this point, because removal
                // happens only after the try block.
                err_result_files.Add(source_files[0]);
                String str_err1 = "Ошибка обработки вх.файла " + Path.GetFileName(source_files[0]) + ": " + e.Message;
                err_result_files_messages.Add(str_err1);
                if (noter_cfg.noter_on && !_wc.get_rule_is_temporary())
                {
                    for (int i = 0; i < notifyes.Count; i++)
                    {
                        RCNotifyFns4512 notif_work = notifyes[i];
                        if (notif_work != null && notif_work.not_sub_type == RCNotify4512Type.NOTIFY_FNS_4512_IN_ERR)
                        {
                            RCNotifyFns4512 saved_notyf = new RCNotifyFns4512(notif_work);
                            List<String> err_files_list = new List<string>();
                            err_files_list.Add(source_files[0]);
                            saved_notyf.backup_files_list(err_files_list, str_err1, "", "");
                            rt_saved_notifyes.Add(saved_notyf);
                        }
                    }
                }
            }

            // Removal is outside try/catch, so a failing input never blocks the queue.
            source_files.RemoveAt(0);

            return true;
        }

        //здесь указываем куда был положен файл на выходе
        public void advise_out_dir_for_file(String dest_dir, String res_f_name)
        {
            // Case-insensitive match on the short file name. Notes whose file was never placed
            // keep an empty dest_f_path.
            for (int i = 0; i < note_items_foiv_docs_errors.Count; i++)
            {
                if (note_items_foiv_docs_errors[i].short_f_name.ToUpper() == res_f_name.ToUpper())
                    note_items_foiv_docs_errors[i].dest_f_path = dest_dir;
            }
            for (int i = 0; i < note_items_uv_docs_errors.Count; i++)
            {
                if (note_items_uv_docs_errors[i].short_f_name.ToUpper() == res_f_name.ToUpper())
                    note_items_uv_docs_errors[i].dest_f_path = dest_dir;
            }
        }

        //рассылаем уведомления
        public void send_notifyes()
        {
            //проверяем на возможность отправки уведомления
            RCSmtpNoterConfig noter_cfg = new RCLocalDbConfig(db_conn).get_current_smtp_noter_config();
            // With notifications off, nothing is sent, and none of the collected notes or saved
            // copies is cleared.
            if (!noter_cfg.noter_on)
            {
                new REvent(ELogLevel.UA_LOG_WARN, ELogType.UA_LOGT_USER, "Не можем отправить уведомление, так как отправка уведомлений выключена", "").log();
                return;
            }

            if (note_items_foiv_docs_errors.Count > 0 || note_items_uv_docs_errors.Count > 0)
            {
                for (int i = 0; i < notifyes.Count; i++)
                {
                    // A KVIT_ERR subscriber gets archive errors, document errors, or both lists
                    // merged (archive errors first), depending on its two flags. If neither flag
                    // is set, it gets nothing.
                    if (notifyes[i].not_sub_type == RCNotify4512Type.NOTIFY_FNS_4512_KVIT_ERR)
                    {
                        if (notifyes[i].check_doc_kvits && notifyes[i].check_tr_kvits)
                        {
                            List<InFileNoteInfo> comp_list = new List<InFileNoteInfo>();
                            for (int k = 0; k < note_items_uv_docs_errors.Count; k++)
                                comp_list.Add(note_items_uv_docs_errors[k]);
                            for (int k = 0; k < note_items_foiv_docs_errors.Count; k++)
                                comp_list.Add(note_items_foiv_docs_errors[k]);

                            notifyes[i].try_send_notify(noter_cfg, comp_list);
                        }
                        else if (notifyes[i].check_tr_kvits)
                        {
                            notifyes[i].try_send_notify(noter_cfg, note_items_uv_docs_errors);
                        }
                        else if (notifyes[i].check_doc_kvits)
                        {
                            notifyes[i].try_send_notify(noter_cfg, note_items_foiv_docs_errors);
                        }
                    }
                }
            }

            if (note_all_items.Count > 0)
            {
                for (int i = 0; i < notifyes.Count; i++)
                {
                    if (notifyes[i].not_sub_type == RCNotify4512Type.NOTIFY_FNS_4512_IN_SUMMARY)
                    {
                        notifyes[i].try_send_notify(noter_cfg, note_all_items);
                    }
                }
            }

            // Copies queued by the unpack methods already carry their own file list and text, so
            // they are sent without the note lists.
            for (int i = 0; i < rt_saved_notifyes.Count; i++)
            {
                rt_saved_notifyes[i].try_send_notify(noter_cfg);
            }
        }

		public void set_notify_list(List<RCNotify> not_list)
        {
			// Replaces the previous list and keeps only KVIT_ERR, IN_ERR and IN_SUMMARY
			// subscribers, the three subtypes that send_notifyes and the unpack methods look for.
			notifyes = new List<RCNotifyFns4512>();
			for (int i = 0; i < not_list.Count; i++)
            {
				RCNotifyFns4512 n4512 = not_list[i] as RCNotifyFns4512;
				if (n4512.not_sub_type == RCNotify4512Type.NOTIFY_FNS_4512_KVIT_ERR || 
                    n4512.not_sub_type == RCNotify4512Type.NOTIFY_FNS_4512_IN_ERR ||
                    n4512.not_sub_type == RCNotify4512Type.NOTIFY_FNS_4512_IN_SUMMARY)
                    notifyes.Add(n4512);
			}
		}
        /// <summary>
        /// Returns a new list, so changes made by the caller do not affect result_files.
        /// </summary>
        public void get_result_files(out List<String> files_to_copy)
        {
            files_to_copy = new List<String>();
            for (int i = 0; i < result_files.Count; i++)
            {
                files_to_copy.Add(result_files[i]);
            }
        }

        /// <summary>
        /// Whole-file failures become errors that carry their path, and those paths are appended to
        /// the caller's deleted_input_list. Per-file messages from inside archives become errors
        /// without a path.
        /// </summary>
        public void get_runtime_errors(RCWorkContext wc, RCFileRecoverer fr,
            out List<REventRuleFileError> _errors, List<String> deleted_input_list
            )
        {
            _errors = new List<REventRuleFileError>();
            for (int i = 0; i < err_result_files.Count; i++)
            {
                _errors.Add(new REventRuleFileError(fr, wc, err_result_files_messages[i], err_result_files[i]));
                deleted_input_list.Add(err_result_files[i]);
            }
            for (int i = 0; i < err_single_messages.Count; i++)
            {
                _errors.Add(new REventRuleFileError(fr, wc, err_single_messages[i]));
            }
        }
    }

    /// <summary>
    /// Holds the state of one temporary attachment or transport file: its names, source folder, the
    /// input id (-1 when none is set), and an ok flag with an error message.
    /// </summary>
    public class RCFns550TempFile
    {
        public bool need_db_backup = false;
        public Fns550DocRequistes _rt_db_reqs;
        public int _input_id = -1;

        public String att_file_full = "";
        public String att_file_short = "";
        public String source_file_dir = "";
        public String trasn_file_short = "";
        public String out_file_short = "";
        public String real_file_path = ""; //PATH реального final-файла из RD_FILE_CACHE

        public bool is_ok = true;
        public String err_msg = "";

        public RCFns550TempFile()
        {
        }
        /// <summary>
        /// Copies the flags, names, input id and source folder. _rt_db_reqs and real_file_path keep
        /// their defaults in the new object.
        /// </summary>
        public RCFns550TempFile(RCFns550TempFile other)
        {
            this.att_file_full = other.att_file_full;
            this.att_file_short = other.att_file_short;
            this.trasn_file_short = other.trasn_file_short;
            this.out_file_short = other.out_file_short;
            this.is_ok = other.is_ok;
            this.err_msg = other.err_msg;
            this.need_db_backup = other.need_db_backup;
            this._input_id = other._input_id;
            this.source_file_dir = other.source_file_dir;
        }
        /// <summary>
        /// Marks the file as failed. The _need_db_backup flag is stored with the message, so a
        /// single call sets the outcome and the backup choice together.
        /// </summary>
        public void set_err_msg(String _st, bool _need_db_backup)
        {
            this.is_ok = false;
            this.err_msg = _st;
            this.need_db_backup = _need_db_backup;
        }
    }
}
