/*
 * Runs one step of the incoming 550 workflow on each processFile call. The call takes the queue
 * entry at source_file_idx, classifies it by short name with getSourceFileType, and handles it by
 * type. Outer transport archives are unpacked and their contents appended to the queue. Signed
 * incoming archives are verified and unpacked; their message files are decrypted, ungzipped,
 * checked and registered in the database under a new transport-file record. Incoming notifications
 * are verified, registered and turned into notes. A failure moves the file to the error area
 * through moveFile2Errors with a step number and then throws, so the caller gets true, false or an
 * exception, while readUvState is a separate static parser for notification XML.
 */
using System;
using System.Xml;
using System.Collections.Generic;
using System.Xml.Serialization;
using RcTranCore;
using EsodHttpClient;
using ixvobex;

// workflow для обработки Транспортных файлов 550

namespace cb_workflow
{
    // псевдо-класс
    class Cb550InContext : Cb550Context
    {
        /// <summary>
        /// These four types are the source types this incoming context accepts; no outgoing type is
        /// added.
        /// </summary>
        public Cb550InContext(ixvobex.PsDb _db_conn, string prog_dir, ixvobex.RCWorkContext context) :
                                        base(_db_conn, prog_dir, context, ixvobex.EDocIOType.DOC_IN)
        {
            // - базовые типы входящих файлов
            this.enabledSourceTypes.Add(SourceFileType.Archive);
            this.enabledSourceTypes.Add(SourceFileType.ArchiveIn);
            this.enabledSourceTypes.Add(SourceFileType.NotificationIn);
            this.enabledSourceTypes.Add(SourceFileType.Message);
        }

        // return:
        //		Если ложь, то этот файл не берем
        public bool processFile(ixvobex.RCSignaContext sign_context, ixvobex.RCSignaContact sign_contact,
                                                out List<CbDocEvtParams> docs)
        {
            // docs is assigned before any early return because it is an out parameter; in this
            // method it is only handed to unpackArchive.
            docs = new List<CbDocEvtParams>();

            string err_txt = "";

            // False is the only result meaning there is no work, reached when the index has run
            // past the queue; every other path returns true or throws.
            if (this.source_file_idx >= this.source_files_list.Count)
                return false;

            RCFns550TempFile temp_file = this.source_files_list[this.source_file_idx];

            SourceFileType sft = getSourceFileType(temp_file.out_file_short);

            // step tells moveFile2Errors at which stage a file failed: 2 for the signature check
            // of an incoming archive, 3 for a message or a notification, 4 for database
            // registration of an archive; sub_arch_idx is passed on to unpackArchive.
            int step = 1;
            int sub_arch_idx = 1;

            // метка на обработк дубликата
            if (!SourceFileType.Archive.Equals(sft) &&
                    this.db_factory.check_db_file_exists(temp_file.real_file_path, out err_txt))
            {
                // A duplicate is only recorded, never rejected: archives and messages go to the
                // document duplicate list, notifications to the notification duplicate list, and
                // processing goes on; outer Archive files skip this check entirely.
                if ((sft == SourceFileType.ArchiveIn || sft == SourceFileType.Message))
                    this.addDoubleFileInfo_doc(temp_file, err_txt);
                else
                    this.addDoubleFileInfo_uv(temp_file, err_txt);
            }


            // Outer archives are unpacked without a signature check and everything inside is
            // appended to the end of the queue for later calls; source_file_idx is not moved in
            // that branch.
            sub_arch_idx = 2; step = 2;
            // - тип архив. Как правило - это входящие транспортные архивы
            if (SourceFileType.Archive.Equals(sft))
            {
                // - его не надо проверять
                // - распаковать
                this.source_files_list.AddRange(this.unpackArchive(temp_file, (int)step, sub_arch_idx, docs, 
                    true, true));
            }
            else if (SourceFileType.ArchiveIn.Equals(sft))
            {
                // The signature is checked before unpacking; a failure moves the archive to errors
                // at step 2 and aborts the whole call.
                if (!this.checkFileKA(out err_txt, temp_file.real_file_path, sign_contact.get_s_conf_ptr(), sign_context))
                {
                    this.moveFile2Errors(temp_file, (int)step, err_txt, false, true);
                    throw new SystemException("Ошибка снятия подписи с файла '" + temp_file.out_file_short + "'");
                }

                // распаковать
                List<RCFns550TempFile> unpacked_files = this.unpackArchive(temp_file, (int)step, sub_arch_idx, docs,
                                                                                true, true);
                // измениить ID на короткое имя
                Fns550TranRequisites tr_reqs = new Fns550TranRequisites(temp_file.out_file_short);
                // tr_reqs starts from the archive's short name, carries its attachment name and
                // becomes the parent transport-file record of the messages.
                tr_reqs.svk_att_f_name = temp_file.att_file_short;

                List<RCFns550TempFile> up_msg_files = new List<RCFns550TempFile>();
                // - сразу же определим какие файлы обрабатывать уже
                // не внутри архива
                foreach (RCFns550TempFile up_file in unpacked_files)
                {
                    // - проверки на сообщения
                    SourceFileType up_sft = getSourceFileType(up_file.out_file_short);
                    // Only message files are kept for registration; other unpacked files are
                    // neither queued nor registered here. One failing message moves that message
                    // to errors and throws, which also stops the remaining messages of the same
                    // archive.
                    if (SourceFileType.Message.Equals(up_sft))
                    {
                        step = 3;
                        if (!this.processMessageFile(up_file, sign_context, sign_contact, out err_txt))
                        {
                            this.moveFile2Errors(up_file, (int)step, err_txt, false, false);
                            throw new SystemException("Ошибка обработки файла '" + up_file.out_file_short + "': " + err_txt);
                        }
                        up_msg_files.Add(up_file);
                    }
                    // - проверки на уведомления - их тут быть не должно


                }

                step = 4;
                // An archive with no message files gets no transport-file record.
                if (up_msg_files.Count > 0)
                {
                    try
                    {
                        // - зарегистрируем транспортный файл
                        tr_reqs.file_count = up_msg_files.Count;
                        // The transport file is registered before its children, and each child's
                        // parent_doc_id is read from tr_reqs.tr_id after this call.
                        this.db_factory.register_tr_file(tr_reqs, EDoc550Type.DOC_TYPE_550_TRANSP_FILE_IN);

                        // - его дочерние файлы
                        foreach (RCFns550TempFile tr_f in up_msg_files)
                        {
                            tr_f._rt_db_reqs.tran_file_data = new Fns550TranRequisites(tr_reqs);
                            tr_f._rt_db_reqs.parent_doc_id = tr_reqs.tr_id;

                            // After registration each message is inserted at the current index and
                            // the index is advanced, so the messages land in archive order ahead
                            // of the archive entry and the index ends on the archive again: with
                            // queue [A] and index 0, two messages give [m1, m2, A] and index 2.
                            this.db_factory.register_doc_file(tr_f._rt_db_reqs);

                            // - вставляем их в очередь на дальнейшую обработку
                            this.source_files_list.Insert(this.source_file_idx++, tr_f);
                        }

                 
                    }
                    catch (Exception ex)
                    {
                        // Any database error here moves the whole archive to errors at step 4, not
                        // just the failing message.
                        err_txt = "Ошибка сохранения в БД информации для архива  '" + tr_reqs.short_f_name + "': " + ex.Message;
                        this.moveFile2Errors(temp_file, (int)step, err_txt, false, true);
                        throw new SystemException(err_txt);
                    }
                }
            }
            else if (SourceFileType.NotificationIn.Equals(sft))
            {
                // A notification must pass the signature check before its requisites are read;
                // every failure in this branch uses step 3.
                step = 3;
                if (!this.checkFileKA(out err_txt, temp_file.real_file_path, sign_contact.get_s_conf_ptr(), sign_context))
                {
                    this.moveFile2Errors(temp_file, (int)step, err_txt, false, false);
                    throw new SystemException("Ошибка снятия подписи с файла '" + temp_file.out_file_short + "'");
                }

                // - проверки на уведомления, с их регистрацией
                this.setFileReqs(temp_file);

                // - регистрируем уведомление
                if (temp_file._rt_db_reqs.input_check_error != "")
                {
                    // setFileReqs reports problems through input_check_error; a non-empty value
                    // moves the notification to errors and throws, so it is never registered.
                    err_txt = "Ошибка обработки файла уведомления '" + temp_file._rt_db_reqs.short_file_name + "': " + temp_file._rt_db_reqs.input_check_error;
                    this.moveFile2Errors(temp_file, (int)step, err_txt, false, true);
                    throw new SystemException(err_txt);
                }


                try
                {
                    this.db_factory.register_doc_file(temp_file._rt_db_reqs);
                }
                catch (Exception ex)
                {
                    // Unlike the checks above, a database failure here throws without calling
                    // moveFile2Errors.
                    throw new SystemException("Ошибка сохранения в БД информации для файла '" + temp_file.out_file_short + "': " + ex.Message);
                }

                // A registered notification is kept twice: as a note in uv_notes and as a UV entry
                // in fileInfoList with its short note text.
                NoteCb550Uv new_note = new NoteCb550Uv(temp_file);
                this.uv_notes.Add(new_note);

                this.fileInfoList.Add(new FileAdditionalInfo(temp_file, NoteCb550Uv.getNoteTextShort(temp_file),
                                            FileAdditionalInfo.InfoType.UV));

                // The index moves past the notification, so the next call takes the following
                // entry.
                this.source_file_idx++;
            }
            else
            {
                // Unknown types are logged as a warning and removed from the queue; the index
                // stays put, so the next entry shifts into its place.
                new REventContext(baseContext, ELogLevel.UA_LOG_WARN,
                                    "Файл неизвестного формата, пропускаем - " + temp_file.out_file_short).log();

                source_files_list.RemoveAt(this.source_file_idx);
            }


            return true;
        }

        /// <summary>
        /// Prepares one message from an incoming archive in place: decryption, gunzip and the
        /// signature check all read and write the same real_file_path, each working on the result
        /// of the step before. A false result leaves err_txt describing the failure for
        /// processFile, which moves the file to errors.
        /// </summary>
        private bool processMessageFile(RCFns550TempFile messageFile, ixvobex.RCSignaContext sign_context, 
                                        ixvobex.RCSignaContact sign_contact, out string err_txt)
        {
            err_txt = "";

            // - проверка на дубликат сообретяим этого сообщения
            if (this.db_factory.check_db_file_exists(messageFile.real_file_path, out err_txt))
                this.addDoubleFileInfo_doc(messageFile, err_txt);


            if (!sign_context.decrypt_file_no_exc(out err_txt, messageFile.real_file_path, messageFile.real_file_path, sign_contact))
                return false;

            // - распаковать
            if (!RCRuleOperationGUNZIP.gzip_unpack_msg(messageFile.real_file_path, messageFile.real_file_path, ref err_txt))
                return false;

            // - проверить
            if (!this.checkFileKA(out err_txt, messageFile.real_file_path, sign_contact.get_s_conf_ptr(), sign_context))
                return false;

            // - принять некоторые реквизиты
            this.setFileReqs(messageFile);

            // - регистрируем
            if (messageFile._rt_db_reqs.input_check_error != "")
            {
                // The requisites check text is what processFile reports for this message.
                err_txt = messageFile._rt_db_reqs.input_check_error;
                return false;
            }

            return true;
        }

        // false- файл XML
        public static uint readUvState(string full_f_name, out string message_name,
                            out DateTime messageDate, ref DateTime uvDate ,out string reason_str, out string error_str)
        {
            // Parses an incoming notification: the first ARH element gives the archive name and is
            // required, DATE_ARH and DATE_UV are read as dd/MM/yyyy, and REZ_ARH is required and
            // gives the result. Any failure, including a missing ARH or REZ_ARH, ends in the catch
            // with state 0 and the text in error_str.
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
                XmlNodeList docFormat = doc.GetElementsByTagName("ARH");
                if (docFormat.Count > 0 && !String.IsNullOrEmpty(docFormat[0].InnerText))
                {
                    message_name = docFormat[0].InnerText;
                }
                else
                {
                    throw new System.SystemException("Не найдено имя архивного файла в уведомлении");
                }

                // дата
                docFormat = doc.GetElementsByTagName("DATE_ARH");
                if (docFormat.Count > 0 && !String.IsNullOrEmpty(docFormat[0].InnerText))
                {
                    // A date that does not parse leaves messageDate as DateTime.MinValue, since
                    // TryParseExact sets its out value to that on failure.
                    DateTime.TryParseExact(docFormat[0].InnerText, "dd/MM/yyyy", System.Globalization.CultureInfo.InvariantCulture,
                        System.Globalization.DateTimeStyles.None, out messageDate);
                }

                // дата уведомления
                docFormat = doc.GetElementsByTagName("DATE_UV");
                if (docFormat.Count > 0 && !String.IsNullOrEmpty(docFormat[0].InnerText))
                {
                    // uvDate keeps the caller's value only when DATE_UV is absent or empty; a
                    // present but unparsable value overwrites it with DateTime.MinValue.
                    DateTime.TryParseExact(docFormat[0].InnerText, "dd/MM/yyyy", System.Globalization.CultureInfo.InvariantCulture,
                        System.Globalization.DateTimeStyles.None, out uvDate);
                }

                // результат
                docFormat = doc.GetElementsByTagName("REZ_ARH");
                if (docFormat.Count > 0 && !String.IsNullOrEmpty(docFormat[0].InnerText))
                {
                    // Only this text gives state 1: "Принят" lowercases to "принят" and yields 1,
                    // while any refusal text yields 0 and is still returned as reason_str.
                    if ("принят".Equals(docFormat[0].InnerText.ToLower()))
                    {
                        state = 1;
                    }
                    // - и причина отказа
                    reason_str = docFormat[0].InnerText;
                }
                else
                {
                    throw new System.SystemException("Не найден статус для архивного файла в уведомлении");
                }



            }
            catch (System.SystemException ex)
            {
                // The catch covers SystemException, so file and XML errors from Load end here
                // along with the two explicit throws; message_name may already be filled when a
                // later check fails.
                error_str = ex.Message;
            }

            return state;
        }
    }
}
