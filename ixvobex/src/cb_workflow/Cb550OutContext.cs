/*
 * Handles the outgoing 550 workflow. processFile takes the queue entry at source_file_idx; for an
 * outgoing archive it runs the signature check, reads the requisites, unpacks the archive and
 * checks each notification inside. It then registers the transport file with its notifications in
 * the database and finally signs the archive with setFileKA. createOutArjName computes the name
 * and folder of the archive to send, depending on epvv_mode and on whether chapter "wz" is enabled
 * in the EPVV configuration. readUvState and readXmlString turn notification XML into a status, a
 * message name and a one-line description.
 */
using System;
using System.IO;
using System.Xml;
using System.Collections.Generic;
using RcTranCore;

namespace cb_workflow
{
    // псевдо-класс
    class Cb550OutContext : Cb550Context
    {
        /// <summary>
        /// A non-zero epvv_mode makes createOutArjName build a factory name in dir_tmp_out instead
        /// of beside the source file.
        /// </summary>
        protected uint epvv_mode = 0;

        public Cb550OutContext(ixvobex.PsDb _db_conn, string prog_dir, ixvobex.RCWorkContext context, uint _epvv_mode) :
                                        base(_db_conn, prog_dir, context, ixvobex.EDocIOType.DOC_OUT)
        {
            // - базовые типы исходящих файлов
            this.enabledSourceTypes.Add(SourceFileType.ArchiveOut);

            epvv_mode = _epvv_mode;
        }

        // return:
        //		Если ложь, то этот файл не берем
        public bool processFile(ixvobex.RCSignaContext sign_context, ixvobex.RCSignaContact sign_contact,
                                                out List<CbDocEvtParams> docs)
        {
            docs = new List<CbDocEvtParams>();

            string err_txt = "";

            // Same queue contract as the incoming context: false only when the index is past the
            // end.
            if (this.source_file_idx >= this.source_files_list.Count)
                return false;

            RCFns550TempFile temp_file = this.source_files_list[this.source_file_idx];

            SourceFileType sft = getSourceFileType(temp_file.out_file_short);

            // step tells moveFile2Errors where a file failed: 2 for the archive requisites and its
            // notifications, 3 for database registration, 4 for signing; a file already in the
            // database is recorded as a notification duplicate and still processed.
            int step = 1;
            int sub_arch_idx = 1;

            // метка на обработк дубликата
            if (this.db_factory.check_db_file_exists(temp_file.real_file_path, out err_txt))
                this.addDoubleFileInfo_uv(temp_file, err_txt);


            sub_arch_idx = 2; step = 2;
            // - тип архив. Как правило - это исходящие транспортные архивы
            if (SourceFileType.ArchiveOut.Equals(sft))
            {
                // только подписать
                this.checkFileKA(out err_txt, temp_file.real_file_path, sign_contact.get_s_conf_ptr(), sign_context);

                // принять некоторые реквизиты
                this.setFileReqs(temp_file);
                // The archive goes on only if setFileReqs left input_check_error empty; otherwise
                // it is moved to errors at step 2 and the call throws.
                if (temp_file._rt_db_reqs.input_check_error != "")
                {
                    err_txt = "Ошибка обработки файла исходящего архива '" + temp_file._rt_db_reqs.short_file_name + "': " +
                                    temp_file._rt_db_reqs.input_check_error;
                    this.moveFile2Errors(temp_file, (int)step, err_txt, false, true);
                    throw new SystemException(err_txt);
                }

                // распаковать
                List<RCFns550TempFile> unpacked_files = this.unpackArchive(temp_file, (int)step, sub_arch_idx, docs,
                                                                                    true, false);
                // измениить ID на короткое имя
                Fns550TranRequisites tr_reqs = new Fns550TranRequisites(temp_file.out_file_short);
                // tr_reqs becomes the parent record of the notifications, named after the archive
                // and carrying its attachment name.
                tr_reqs.svk_att_f_name = temp_file.att_file_short;

                List<RCFns550TempFile> up_req_uv_files = new List<RCFns550TempFile>();

                // - сразу же определим какие файлы обрабатывать уже
                // не внутри архива
                foreach (RCFns550TempFile up_file in unpacked_files)
                {
                    // - проверки на уведомления, с их регистрацией
                    if (SourceFileType.NotificationOut.Equals(getSourceFileType(up_file.out_file_short)))
                    {
                        // Only NotificationOut files inside the archive are checked and kept; one
                        // failing notification moves that file to errors and throws, ending work
                        // on the whole archive.
                        if (!this.processUvFile(up_file, out err_txt))
                        {
                            this.moveFile2Errors(up_file, (int)step, err_txt, false, false);
                            throw new SystemException("Ошибка обработки файла '" + up_file.out_file_short + "': " + err_txt);
                        }
                        up_req_uv_files.Add(up_file);
                    }


                }
                step = 3;
                // An archive with no notifications is not rejected: a UV_ERROR note is added and
                // the transport file is still registered with file_count 0.
                if (up_req_uv_files.Count == 0)
                {
                    this.fileInfoList.Add(temp_file, "Не найдены файлы уведомлений", ixvobex.FileAdditionalInfo.InfoType.UV_ERROR);
                }

                // - зарегистрируем транспортный файл
                try
                {
                    tr_reqs.file_count = up_req_uv_files.Count;
                    // The transport file is registered first and each notification takes
                    // parent_doc_id from tr_reqs.tr_id afterwards; unlike the incoming flow, the
                    // notifications are not put back into the queue.
                    this.db_factory.register_tr_file(tr_reqs, EDoc550Type.DOC_TYPE_550_TRANSP_FILE_OUT);

                    // - его дочерние файлы
                    foreach (RCFns550TempFile tr_f in up_req_uv_files)
                    {
                        tr_f._rt_db_reqs.tran_file_data = new Fns550TranRequisites(tr_reqs);
                        tr_f._rt_db_reqs.parent_doc_id = tr_reqs.tr_id;

                        this.db_factory.register_doc_file(tr_f._rt_db_reqs);
                    }

                }
                catch (Exception ex)
                {
                    err_txt = "Ошибка сохранения в БД информации для архива  '" + tr_reqs.short_f_name + "': " + ex.Message;
                    // A database failure moves the whole archive to errors at step 3.
                    this.moveFile2Errors(temp_file, (int)step, err_txt, false, true);
                    throw new SystemException(err_txt);
                }

                step = 4;
                // Signing is the last step, after registration; its failure moves the archive to
                // errors at step 4 and throws with the exception text.
                try
                {
                    // - подпист
                    this.setFileKA(temp_file.real_file_path, sign_contact.get_s_conf_ptr(), sign_context);
                }
                catch (SystemException ex)
                {
                    this.moveFile2Errors(temp_file, (int)step, err_txt, false, false);

                    throw new SystemException("Ошибка подписи файла '" + temp_file.out_file_short + "': " +
                                                ex.Message);
                }


                // - файл закончен, переходим к следующему в очереди
                this.source_file_idx++;
            }

            // source_file_idx advances only after a fully handled ArchiveOut file; for any other
            // type this returns true without moving it.
            return true;
        }

        public string createOutArjName(string fileName, out string ko_number4, out string fil_number4)
        {
            // Only ArchiveOut names are accepted; anything else throws. For
            // ARH550P_1234_0056_abc.xml (an 8-character prefix, numbers at offsets 8 and 13, tail
            // from offset 18) ko_number4 is "1234", fil_number4 "0056" and the default name
            // "forsend_abc.xml".
            ko_number4 = "";
            fil_number4 = "";

            bool epvv_enabled = false;

            if (this.svk_epvv_config.check_out_chapter_enabled("wz"))
            {
                epvv_enabled = true;
            }

            if (SourceFileType.ArchiveOut.Equals(getSourceFileType(fileName)))
            {
                // - отправка нужна нет
            }
            else
            {
                throw new SystemException("Не поддерживается архивирование для отправки: '" + Path.GetFileName(fileName) + "'");
            }

            string short_f_name = Path.GetFileName(fileName);
            string path2        = "";

            // Without the ARH550P_ prefix both numbers stay empty. With it, both four-character
            // fields must parse as integers or the method throws, and D4 pads them back: "0056"
            // parses to 56 and is written "0056".
            if (short_f_name.StartsWith("ARH550P_") && short_f_name.Length > 18)
            {
                int ko_number  = 0;
                int fil_number = 0;

                if (!int.TryParse(short_f_name.Substring(8, 4), out ko_number) ||
                    !int.TryParse(short_f_name.Substring(13, 4), out fil_number))
                {
                    throw new SystemException("В исходном имени архива не можем найти рег-номер КО и номер Филиала!");
                }
                else
                {
                    ko_number4 = ko_number.ToString("D4");
                    fil_number4 = fil_number.ToString("D4");
                }
            }

            path2 = "";
            if (short_f_name.Length > 18)
            {
                // A short name of 18 characters or fewer leaves path2 empty, so the default result
                // is the source folder itself.
                path2 = "forsend_" + short_f_name.Substring(18).ToLower();
            }

            // epvv_mode takes priority: the factory name for chapter "wz" is placed in dir_tmp_out
            // whatever the chapter setting says.
            if (this.epvv_mode != 0)
            {
                path2 = epvv_workflow.RCRFoivFactory.make_new_tr_arch_name(new epvv_workflow.EnRFoivCharterType("wz"),
                                                                             ko_number4, fil_number4);

                return Path.Combine(this.dir_tmp_out, path2);
            }

            // Without epvv_mode an enabled "wz" chapter only replaces the name; the folder stays
            // that of the source file.
            if (epvv_enabled)
            {
                path2 = epvv_workflow.RCRFoivFactory.make_new_tr_arch_name(new epvv_workflow.EnRFoivCharterType("wz"),
                                                                             ko_number4, fil_number4);
            }

            // - дефолтное имя, без отличительного преффикса
            return Path.Combine(Path.GetDirectoryName(fileName), path2);
        }

        private bool processUvFile(RCFns550TempFile file, out string err_txt)
        {
            // Checks one notification unpacked from an outgoing archive: a database duplicate is
            // only recorded, and the file passes when setFileReqs leaves input_check_error empty,
            // which is otherwise returned as err_txt.
            err_txt = "";

            // метка на обработк дубликата
            if (this.db_factory.check_db_file_exists(file.real_file_path, out err_txt))
                this.addDoubleFileInfo_uv(file, err_txt);

            // + регистрация всех этих файлов в БД/
            this.setFileReqs(file);
            if (file._rt_db_reqs.input_check_error != "")
            {
                err_txt = file._rt_db_reqs.input_check_error;
                return false;
            }

            return true;
        }

        /// <summary>
        /// Returns the text of the first element with the tag, or an empty string when there is
        /// none or its text is empty, so a missing tag never throws.
        /// </summary>
        protected static string readXmlString(XmlDocument xmlDocument, string tagName)
        {
            XmlNodeList docFormat = xmlDocument.GetElementsByTagName(tagName);
            if (docFormat.Count > 0 && !string.IsNullOrEmpty(docFormat[0].InnerText))
            {
                return docFormat[0].InnerText;
            }
            else
            {
                return "";
            }
        }

        // false- файл XML
        public static uint readUvState(string full_f_name, out string message_name, 
                            out DateTime messageDate, out string reason_str, out string error_str)
        {
            // The first ES element names the message file and is required. DATE_ES is read as
            // dd/MM/yyyy, and reason_str is assembled from DATE_KVIT, TIME_KVIT, OPER and
            // TEL_OPER, with empty text for any that is missing. The state is 1 whenever the file
            // loads and ES is found.
            error_str = "";
            reason_str = "";
            message_name = "";
            messageDate = DateTime.MinValue;

            uint state = 0;

            try
            {
                XmlDocument doc = new XmlDocument();

                doc.Load(full_f_name);

                // имя этого файла
                XmlNodeList docFormat = doc.GetElementsByTagName("ES");
                if (docFormat.Count > 0 && !String.IsNullOrEmpty(docFormat[0].InnerText))
                {
                    message_name = docFormat[0].InnerText;
                }
                else
                {
                    throw new System.SystemException("Не найдено имя файла сообщений в уведомлении");
                }

                // дата
                docFormat = doc.GetElementsByTagName("DATE_ES");
                if (docFormat.Count > 0 && !String.IsNullOrEmpty(docFormat[0].InnerText))
                {
                    // A date that does not parse leaves messageDate as DateTime.MinValue.
                    DateTime.TryParseExact(docFormat[0].InnerText , "dd/MM/yyyy", System.Globalization.CultureInfo.InvariantCulture,
                        System.Globalization.DateTimeStyles.None, out messageDate);    
                }

                reason_str = "Сформировано: " + readXmlString(doc, "DATE_KVIT") + " " + readXmlString(doc, "TIME_KVIT") +
                            ", оператор: " + readXmlString(doc, "OPER") + ", телефон: " + readXmlString(doc, "TEL_OPER");

                state = 1;

            }
            catch (System.SystemException ex)
            {
                // File and XML errors from Load land here as well as the missing ES throw, giving
                // state 0 with the text in error_str.
                error_str = ex.Message;
            }

            return state;
        }
    }
}
