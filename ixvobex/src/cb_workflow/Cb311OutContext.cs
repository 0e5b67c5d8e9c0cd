using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Threading;
using ICSharpCode.SharpZipLib.Zip;
using Npgsql;
using ixvobex;

namespace cb_workflow
{
    //--контекст исходящих 311-х файлов (на основе формата 440-П)
    class Cb311OutContext
    {
        //--дата текущего исходящего формирования по 311-П (нужна для таких операций как очистка старых файлов назначения)
        protected DateTime now_date=DateTime.Now.Date; //сегодняшняя дата
        //--массивы имен файлов с разбивкой по P-кодам
        protected List<string> sbc_files=new List<string>();
        protected List<string> sfc_files=new List<string>();
        protected List<string> sed_files=new List<string>();
        protected List<string> smev_fns_files=new List<string>(); //файлы для FNS-Smev
        protected List<string> smev_sfr_files=new List<string>(); //файлы для SFR-Smev
        //--массивы имен результирующих файлов (путь к которым будет по окончании присвоен в svd_path
        public List<string> result_files =new List<string>(); //имена файлов уже перемещенных в папки назначения    
        protected List<long> result_files_tran_id=new List<long>(); //tr_id созданных транспортных архивов
        protected List<string> result_files_smev_zapr_id=new List<string>(); //массив Guid'ов, которые надо присвоить транспортному контейнеру в БД при отправке по СМЭВ  
        //--временные папки для подготовки исходящих архивов к передаче
        private string arch_tmp_dir="";
        private string arch_tmp_dir_out="";
        //--папка для CBA для результирующего транспортного контейнера
        private string tmp_cba_out_tran_dir="";
        //--папка для CBA файлов с пакетами для адаптера-СМЭВ
        private string tmp_cba_out_dir="";
        //--идентификатор сессии для статистики
        private string sess_guid="";
        //--конфигурации
        protected RCFnsConfig fns_conf;
        protected RCSmev311Config smev_311_conf;
        //--XSD-проверщик формата xml-файлов в архивах
        protected RCXsdCheckerFns xsd_checker;
        //--режим работы со смев-сервером (если активен, то zip конверт для адаптера вкладываем в транспортный архив)
        protected bool use_smev_zip_transfer;
        //--списки файлов свойства которых прочитаны из БД
        protected Dictionary<string,FnsDocRequistes> db_files=new Dictionary<string, FnsDocRequistes>();
        //--фабрика ДБ-шных запросов
        protected FnsDbFactory db_factory;
        //-- соединение к БД
        protected PsDb db_conn;
        //--массив уведомителей, используется для оборачивания исключений
        protected List<RCNotify> notifyes=new List<RCNotify>();
        //--список статистики для персистентности
        protected List<Fns311440NoteInfoOut_Stat> stat_out_archs=new List<Fns311440NoteInfoOut_Stat>();
        protected List<Fns311440NoteInfoOut_ErrStat> stat_out_errors=new List<Fns311440NoteInfoOut_ErrStat>();
        protected List<Fns311440NoteInfoOut_Stat> stat_smev_out_archs=new List<Fns311440NoteInfoOut_Stat>();
        protected List<Fns311440NoteInfoOut_ErrStat> stat_smev_out_errors=new List<Fns311440NoteInfoOut_ErrStat>();
        //--режим работы с 311 архивом
        protected FNS311OUTMODE fns311_mode;
        //--счётчик индекса для результирующих файлов
        private int result_files_index=0;
        //--подсчёт начального количества значивых входных файлов для формирования исходящих архивов (нужно для ведения статистики)
        protected int initial_input_count=0;
        //--подсчёт заакчепченных входных файлов для формирования исходящих архивов (нужны для индикации прогресса)
        protected int input_files_processed_counter=0;
        //--конструктор
        public Cb311OutContext(string prog_dir,PsDb _db,FNS311OUTMODE _fns311_mode,RCFnsConfig _fns_conf,RCSmev311Config _smev_conf)
        {
            //--ссылки из переданных аргументов
            fns_conf=_fns_conf;
            db_conn=_db;
            fns311_mode=_fns311_mode;
            smev_311_conf=_smev_conf;
            //--автосоздаваемые данные
            db_factory=new FnsDbFactory(db_conn,EFnsVolumeType.FNS_VOLUME_311,EDocIOType.DOC_OUT);
            //--инициализация временных директорий
            init_dirs(prog_dir);
            //--вычисление режима отправки
            if ((fns311_mode==FNS311OUTMODE.FNS311_SMEV_FNS && smev_311_conf.get_fns_zip_mode) 
             || (fns311_mode==FNS311OUTMODE.FNS311_SMEV_SFR && smev_311_conf.get_sfr_zip_mode)) 
            {
                use_smev_zip_transfer=true;
            }
        }
        //----------------------------------------------------------------------------

        //--создать резервную копию файла сформированного после формирования исходящего архива (если, конечно, прописано в настройках и если распознается шаблон)
        public static string backup_out_arch_file_311440(string _full_arch_path,RCFnsConfig fns_con,RCSmev311Config smev_311_fns_conf
                                                        ,EFnsVolumeType volume,FnsDbFactory dbf,EFns440OptOutEsSorting out_440_es_sorting=EFns440OptOutEsSorting.FNS_OUT_440_SEL
                                                        ,FNS311OUTMODE fns_311_out_mode=FNS311OUTMODE.FNS311_OUT12)
        {
            string rsv_path="";
            if (fns_con!=null)
            {
                // In SMEV modes the backup folder comes from the SMEV settings for FNS or SFR.
                // Without those settings, and in every other mode, the general backup path for the
                // volume is used.
                if (volume==EFnsVolumeType.FNS_VOLUME_311) {
                    if (fns_311_out_mode==FNS311OUTMODE.FNS311_SMEV_FNS || fns_311_out_mode==FNS311OUTMODE.FNS311_SMEV_SFR) {
                        if (smev_311_fns_conf!=null) {
                            if (fns_311_out_mode==FNS311OUTMODE.FNS311_SMEV_FNS) {
                                rsv_path=smev_311_fns_conf.get_arch_out_backup_fns_path;
                            }
                            if (fns_311_out_mode==FNS311OUTMODE.FNS311_SMEV_SFR) {
                                rsv_path=smev_311_fns_conf.get_arch_out_backup_sfr_path;
                            }
                        } else {
                            rsv_path=fns_con.get_backup_arch_out_path(volume,out_440_es_sorting);
                        }
                    } else  {
                        rsv_path=fns_con.get_backup_arch_out_path(volume,out_440_es_sorting);                  
                    }
                } else  {
                    rsv_path=fns_con.get_backup_arch_out_path(volume,out_440_es_sorting);                  
                }
            }
            if (rsv_path!="") 
            { 
                string src_file_name=Path.GetFileName(_full_arch_path);
                string src_file_name_base=Path.GetFileNameWithoutExtension(_full_arch_path).ToUpper();
                DateTime src_file_name_date=dbf.get_date_from_tran_arch_fname(src_file_name_base);
                RCRuntimeStore runtime_store=new RCRuntimeStore(src_file_name,"","",src_file_name_date,src_file_name_base);
                //--
                string rsv_dir=file_utils.get_directory_name(RCStrProcessor.fill_res_value_mini_n_x(rsv_path,runtime_store));
                // The backup folder is not created here. If it is missing, the function logs a
                // warning and returns "" so that no backup path is recorded.
                if (!Directory.Exists(rsv_dir)) {
                    new REvent(ELogLevel.UA_LOG_WARN,ELogType.UA_LOGT_SYSTEM,"Ошибка создания директории:"+rsv_dir,"").log();
                    return "";
                }
                string rsv_full_file_path=Path.Combine(rsv_dir,src_file_name);
                try {
                    // A failed copy is only logged, and the folder is still returned as if the
                    // backup existed.
                    File.Copy(_full_arch_path,rsv_full_file_path,true);
                } catch (Exception ex) {
                    new REvent(ex).log();
                }
                return Path.GetDirectoryName(rsv_full_file_path);
            }
            return "";
        }
        //----------------------------------------------------------------------------

        //--добавить файл к списку на архивирование (с проверкой на типочность документа)
        public bool add_source_doc(string full_doc_path,out string err_txt)
        {
            bool ret_val=false;
            err_txt="";
            string fname_wo_ext=Path.GetFileNameWithoutExtension(full_doc_path).ToUpper();
            try
            {
                //--все настройки должны быть в порядке и проверку XSD к этому времени мы должны были провести
                if (Path.GetExtension(full_doc_path).ToLower()!=".xml") {
                    throw new SystemException("Должен иметь расширение - xml");} //файл должен быть XML (в нижнем регистре)
                // In SMEV modes any XML file is accepted whatever its name prefix. The prefix
                // rules below apply only to the transport archive formats.
                if (fns311_mode==FNS311OUTMODE.FNS311_SMEV_FNS || fns311_mode==FNS311OUTMODE.FNS311_SMEV_SFR)
                {
                    //--файлы системы "Смэв"
                    if (fns311_mode==FNS311OUTMODE.FNS311_SMEV_FNS) {
                        smev_fns_files.Add(full_doc_path);}
                    if (fns311_mode==FNS311OUTMODE.FNS311_SMEV_SFR) {
                        smev_sfr_files.Add(full_doc_path);}
                } else if (fname_wo_ext.IndexOf("SBC")==0) { sbc_files.Add(full_doc_path); //файлы SBC* используются во всех форматах
                } else if (fname_wo_ext.IndexOf("SFC")==0) 
                {
                    if (fns311_mode==FNS311OUTMODE.FNS311_OUT_C 
                    || fns311_mode==FNS311OUTMODE.FNS311_OUT_D 
                    || fns311_mode==FNS311OUTMODE.FNS311_OUT_1) {
                        // Formats 1, C and D carry only SBC documents.
                        throw new SystemException("Для трансп.архивов 1,3,4 типа допускается отправка только SBC* документов!");}
                    sfc_files.Add(full_doc_path); //файлы SFC* не используются в форматах 1, C и D
                } else if (fname_wo_ext.IndexOf("SED")==0 || fname_wo_ext.IndexOf("SKD")==0) {
                    if (fns311_mode==FNS311OUTMODE.FNS311_OUT_C 
                    || fns311_mode==FNS311OUTMODE.FNS311_OUT_D 
                    || fns311_mode==FNS311OUTMODE.FNS311_OUT_2
                    || fns311_mode==FNS311OUTMODE.FNS311_OUT_1) {
                        // SED/SKD documents are allowed only in the formats not listed here.
                        throw new SystemException("Для трансп.архивов 1,2,3,4 типа допускается отправка только SBC*,SFC* документов!");
                    }
                    sed_files.Add(full_doc_path); //файлы SE* не используются в форматах 1, 2, C и D
                } else {throw new SystemException("Документ неизвестного типа!");}
                initial_input_count++;
                ret_val=true; //все проверки пройдены
            }
            catch (SystemException ex)
            {
                string fe_mess="Ошибка исходящего файла "+fname_wo_ext+": "+ex.Message;
                err_txt=ex.Message;
                // ret_val is still false whenever this block is reached, so every rejection is
                // notified.
                if (!ret_val) //если проверки не пройдены - то оповещаем
                {
                    //--файл не прошёл проверки подясь настройками или внешними условиями
                    RCSmtpNoterConfig smtp_conf=new RCLocalDbConfig(db_conn).get_current_smtp_noter_config();
                    foreach (RCNotify pntf in notifyes) {
                        if (pntf is RCNotifyFns311) {((RCNotifyFns311)pntf).try_send_notify_on_error(fe_mess,"",smtp_conf,null);}} 
                }
            }
            return ret_val;
        }
        //----------------------------------------------------------------------------

        //--сбросить данные статистики из памяти в персистентность
        public void flush_note_stat_data()
        {
            //--сбрасываем сведения об архивах и ошибках в хранилище статистики
            if (TrGlobal.Fns311440StatNotesAgregator!=null) {
                // Nothing is passed on when both lists are empty. The lists are not cleared here,
                // so a second call would pass the same records again.
                if (stat_out_errors.Count>0 || stat_out_archs.Count>0) {
                    TrGlobal.Fns311440StatNotesAgregator.add_311_out_stat(stat_out_errors,stat_out_archs);}
                //--smev
                if (stat_smev_out_errors.Count>0 || stat_smev_out_archs.Count>0) {
                    TrGlobal.Fns311440StatNotesAgregator.add_311_out_stat_smev(stat_smev_out_errors,stat_smev_out_archs);}
            }
        }
        //----------------------------------------------------------------------------
        
        //-- сбросить список уведомителей (чтобы перенести тот,который необходимо использовать для внутреннего уведомления (в этой задаче))
        public void set_notify_list(List<RCNotify> not_list)
        {
            // The list is replaced, not merged, so an earlier call's notifiers are dropped.
            notifyes=new List<RCNotify>();
            for(int i=0;i<not_list.Count;i++)
            {
                // Every entry must be an RCNotifyFns311. Any other type gives null from "as" and
                // throws on access. Only the notifiers for 311 output errors are kept.
                if ((not_list[i] as RCNotifyFns311).not_sub_type==RCNotifyFnsType.NOTIFY_FNS_311_OUT_ERR) {
                    notifyes.Add(not_list[i]);}
            }
        }
        //----------------------------------------------------------------------------
        
        //--проверить входной файл для БД и на пригодность к загрузке
        protected bool check_input_file(string full_f_name,List<REventRuleFileError> in_errors,RCWorkContext wc,RCFileRecoverer fr)
        {
            bool is_error=false;
            string err1="";
            string err2="";
            FnsDocRequistes dr=new FnsDocRequistes(full_f_name,null);
            //--pre-1 проверка незагруженности в БД
            string check_uniq_err_text="";
            // The order is fixed: uniqueness in the database first, then the document's own field
            // check, then XSD. The XSD check runs only if both earlier steps passed, and only the
            // first failure is reported.
            db_factory.check_doc_for_dublies(full_f_name,out check_uniq_err_text);
            if (check_uniq_err_text!="")
            {
                err1="файл "+Path.GetFileName(full_f_name)+" не прошел проверку по уникальности";
                err2="файл "+Path.GetFileName(full_f_name)+" не прошел проверку по уникальности:\r\n";
                err2+=check_uniq_err_text;
                is_error=true;
            }
            //--проверка реквизитов
            else
            {   
                //--считываем из файла реквизиты для проверки
                db_factory.read_file_specs(dr,false,fns311_mode==FNS311OUTMODE.FNS311_OUT_2,null,null);
                // In SMEV modes the requisites are explicitly not marked as SMEV.
                if (fns311_mode==FNS311OUTMODE.FNS311_SMEV_FNS || fns311_mode==FNS311OUTMODE.FNS311_SMEV_SFR) {dr.set_is_smev(false);}
                //--если документ не проходит проверку 
                if (dr.input_check_error!="")
                {
                    err1="файл "+Path.GetFileName(full_f_name)+":"+dr.input_check_error;
                    err2="файл "+Path.GetFileName(full_f_name)+" не прошел проверку перед отправкой:\r\n";
                    err2+=dr.input_check_error;
                    is_error=true;
                }
            }
            //--проверка по XSD-схеме формата
            if (!is_error)
            {
                string xsd_err_text="";
                string xsd_prefix=FnsDbFactoryBase.get_prefix_for_xsd_check(Path.GetFileName(full_f_name),EFnsVolumeType.FNS_VOLUME_311);
                xsd_checker.check_document(full_f_name,xsd_prefix,out xsd_err_text);
                if (xsd_err_text!="")
                {
                    err1="файл "+Path.GetFileName(full_f_name)+" не прошел проверку по XSD-схеме формата";
                    err2="файл "+Path.GetFileName(full_f_name)+" не прошел проверку по XSD-схеме формата:\r\n";
                    err2+=xsd_err_text;
                    is_error=true;
                }
            }
            //--если возникли ошибки - то документ не добавляем, заносим сведения в ошибки и переходим к следующему
            if (is_error) 
            {
                RCSmtpNoterConfig smtp_conf=new RCLocalDbConfig(db_conn).get_current_smtp_noter_config();
                foreach (RCNotify not in notifyes) {if (not is RCNotifyFns311) {((RCNotifyFns311)not).try_send_notify_on_error(err2,err1,smtp_conf,null);}} //--отправляем уведомления
                REventRuleFileError er=new REventRuleFileError(fr,wc,err2,full_f_name); //--журналируем событие
                er.set_postfix(err1);
                in_errors.Add(er);
                //--занимаемся статистикой
                Fns311440NoteInfoOut_ErrStat rec_st_err=new Fns311440NoteInfoOut_ErrStat();
                rec_st_err.all_f_group=null;
                rec_st_err.sess_id=sess_guid;             //--общий идентификатор данной сессии
                rec_st_err.short_f_name=Path.GetFileName(full_f_name);
                rec_st_err.short_err_txt=err1;
                if (fns311_mode==FNS311OUTMODE.FNS311_SMEV_FNS || fns311_mode==FNS311OUTMODE.FNS311_SMEV_SFR) {
                    stat_smev_out_errors.Add(rec_st_err);
                } else  {
                    stat_out_errors.Add(rec_st_err);
                }
                return false;
            }
            //--иначе - всё успешно добавляем в список
            db_files.Add(Path.GetFileNameWithoutExtension(full_f_name).ToUpper(),dr);
            return true; //--возвращаем true если всё хорошо
        }
        //--проверка для входных файлов для обнаружения ошибочных формировок (лишние файлы, имеющиеся в базе и т.п.)
        public void scan_input_for_db_errors(RCWorkContext wc,RCFileRecoverer fr,List<REventRuleFileError> in_errors)
        {
            //--сканирование SBC
            for (int i=0;i<sbc_files.Count;i++)
            {
                // RemoveAt(i--) keeps the index on the element that moved into the freed slot, so
                // no file is skipped. The initial count drops so that progress totals cover only
                // accepted files.
                if (!check_input_file(sbc_files[i],in_errors,wc,fr)) {initial_input_count--; sbc_files.RemoveAt(i--);} //--удаляем из массива и 
            }
            //--сканирование SFC
            for (int j=0;j<sfc_files.Count;j++)
            {
                if (!check_input_file(sfc_files[j],in_errors,wc,fr)) {initial_input_count--; sfc_files.RemoveAt(j--);} //--удаляем из массива и 
            }
            //--сканирование SE
            for (int p=0;p<sed_files.Count;p++)
            {
                if (!check_input_file(sed_files[p],in_errors,wc,fr)) {initial_input_count--; sed_files.RemoveAt(p--);} //--удаляем из массива и 
            }
            //--сканирование SMEV-FNS
            for (int p=0;p<smev_fns_files.Count;p++)
            {
               if (!check_input_file(smev_fns_files[p],in_errors,wc,fr)) {initial_input_count--; smev_fns_files.RemoveAt(p--);} //--удаляем из массива и 
            }
            //--сканирование SMEV-SFR
            for (int p=0;p<smev_sfr_files.Count;p++)
            {
               if (!check_input_file(smev_sfr_files[p],in_errors,wc,fr)) {initial_input_count--; smev_sfr_files.RemoveAt(p--);} //--удаляем из массива и 
            }
        }
        //--------------------------------------------------------------------------------

        //--обертка для архивации GZIP
        protected static void gzip_pack(string f_in)
        {
            // The file is compressed into a ".gz" file beside it, and that file then takes over
            // the original name. The path stays the same, but the content becomes gzip data.
            string gz_tmp=f_in+".gz";
            // CreateNew below fails if the file exists, so a leftover from an earlier run is
            // removed first.
            if (File.Exists(gz_tmp)) {File.Delete(gz_tmp);}
            try {
                byte[] binary_in_file=File.ReadAllBytes(f_in);
                using (FileStream fl_out_fs=new FileStream(gz_tmp,System.IO.FileMode.CreateNew))
                {
                    using (GZipStream fl_out_gzs1=new GZipStream(fl_out_fs,CompressionMode.Compress,false))
                    {
                        fl_out_gzs1.Write(binary_in_file,0,binary_in_file.Length);
                        fl_out_gzs1.Flush();
                    }
                }
                //--фиксируем изменения
                File.Delete(f_in);
                bool is_moved=false;
                // A failed move is retried once after a 1-second pause. A second failure goes to
                // the catch and is reported as a compression error.
                try {File.Move(gz_tmp,f_in); is_moved=true;} catch(Exception) {Thread.Sleep(1000);}
                if (!is_moved) { //--если не смогли переместить - повторяем попытку после таймаута
                    File.Delete(f_in);
                    File.Move(gz_tmp,f_in);
                }
            } catch(Exception ex) {
                throw new SystemException("Ошибка сжатия файла GZIP:"+ex.Message);
            } finally {
                //--освобождение ресурсов
                if (File.Exists(gz_tmp)) {File.Delete(gz_tmp);}
            }
        }
        //--обертка для запуска архиватора
        protected static void _run_proc(string exe_path,string args)
        {
            ProcessStartInfo psi=new ProcessStartInfo();
            psi.FileName=exe_path;
            psi.Arguments=args;
            psi.WindowStyle=ProcessWindowStyle.Hidden;
            //--
            var job=System.Diagnostics.Process.Start(psi);
            //--
            job.WaitForExit(60*60*1000); //--ждём час
            if (!job.HasExited) {job.Kill();} //--если так и не вышел из спячки - то прерываем
        }
        //----------------------------------------------------------------------------

        
        //--упаковка фалов в транспортный контейнер       
        public bool arch_tran_tmp(RCSignaContact sc_to,RCSignaContact sc_to2,RCSignaContact sc_to3,string bk_code,RCStrProcessor str_proc,out List<CbDocEvtParams> _docs,out List<FnsDocRequistes> files_to_reserve)
        {
            //--
            int max_arch_size_quant=fns_conf.max_arch_size_311_quant;
            int max_arch_size_mb=fns_conf.max_arch_size_311_mb;
            if (smev_311_conf!=null) {
                if (fns311_mode==FNS311OUTMODE.FNS311_SMEV_FNS || fns311_mode==FNS311OUTMODE.FNS311_SMEV_SFR) {
                    if (fns311_mode==FNS311OUTMODE.FNS311_SMEV_FNS) {
                        max_arch_size_mb=smev_311_conf.get_max_arch_size_fns_mb;
                        max_arch_size_quant=smev_311_conf.get_max_arch_size_fns_quant;
                    }
                    else if (fns311_mode==FNS311OUTMODE.FNS311_SMEV_SFR) {
                        max_arch_size_mb=smev_311_conf.get_max_arch_size_sfr_mb;
                        max_arch_size_quant=smev_311_conf.get_max_arch_size_sfr_quant;
                    }
                }
            }
            //--запись в БД и реквизиты
            FnsTranRequisites trg_data=null;
            files_to_reserve=new List<FnsDocRequistes>();   
            //--
            _docs=new List<CbDocEvtParams>();
            //--измерим время
            System.Diagnostics.Stopwatch stw=System.Diagnostics.Stopwatch.StartNew();
            //--получаем настройки для формирования подписи
            RCSignaConf sc_conf=null;
            // The SMEV modes do not sign, so no signature settings are needed there.
            if (fns311_mode!=FNS311OUTMODE.FNS311_SMEV_FNS && fns311_mode!=FNS311OUTMODE.FNS311_SMEV_SFR) {
                sc_conf=sc_to.get_s_conf_ptr();
                if (sc_conf==null) {throw new SystemException("arch_tran_tmp - NULL pointer SC-conf");}
            }
            //--файлы для элементарного архива
            string[] arch_arg=new string[max_arch_size_quant];
            string[] arch_arg1=new string[max_arch_size_quant];
            string[] arch_arg_p_code=new string[max_arch_size_quant];
            //--количество файлов и суммарное количество байт в одном ЭА
            long sum_bytes=0;
            int file_counter=0;
            //--
            string ln_arj_exe=CRMyArj.arj_dir; if (!File.Exists(ln_arj_exe)) {throw new SystemException("Архиватор ARJ не найден!");}
            //--определяем в цикле сколько файлов попадут в ЗУА - и определяем сумму их байт
            string f_name="";
            List<string> src_files=null;
            bool sbc_mode=false;
            bool sfc_mode=false;
            //--массив файлов для обработки
            if (sbc_files.Count>0)      {src_files=sbc_files; sbc_mode=true;}
            else if (sfc_files.Count>0) {src_files=sfc_files; sfc_mode=true;}
            else if (sed_files.Count>0) {src_files=sed_files;}
            else if (smev_fns_files.Count>0) {src_files=smev_fns_files;}
            else if (smev_sfr_files.Count>0) {src_files=smev_sfr_files;}
            else {return false;}
            //--
            while (src_files.Count>0) 
            {
                //--берём первый файл в списке
                f_name=src_files[0]; 
                //--
                if (!File.Exists(src_files[0])) 
                {
                    new REvent(ELogLevel.UA_LOG_WARN,ELogType.UA_LOGT_SYSTEM,"Для FNS311_OUT не найден входной файл!","Для FNS311_OUT не найден входной файл: "+src_files[0]).log();
                    // A file that has disappeared is dropped and logged. It does not count towards
                    // the batch limits.
                    src_files.RemoveAt(0); 
                }
                else 
                {
                    //--добавляем размер этого файла в суммарный объем
                    file_counter++;
                    sum_bytes += (new FileInfo(src_files[0])).Length;
                    //--информация по файлу для БД
                    FnsDocRequistes fp=db_files[Path.GetFileNameWithoutExtension(f_name).ToUpper()]; //--существование файла проверяется заранее и если что определенно есть
                    if (fp==null) {throw new SystemException("Внутренняя ошибка fp=null");}
                    files_to_reserve.Add(fp); //--добавление в список файлов, которые необходимо отправить
                    //--копируем файл в временную папку
                    arch_arg[file_counter-1]=arch_tmp_dir+"\\"+Path.GetFileName(f_name);
                    arch_arg1[file_counter-1]=f_name;
                    // The first 3 characters of the file name give the document type code, such as
                    // SBC, SFC or SED.
                    arch_arg_p_code[file_counter-1]=Path.GetFileName(f_name).Substring(0,3).ToUpper();
                    //--удаляем из списка работ
                    src_files.RemoveAt(0); 
                }
                //--если файлов хватит или если файлов достаточно - то выходим, чтобы упаковать то что есть
                if (file_counter >= max_arch_size_quant || sum_bytes >= max_arch_size_mb*1024*1024) 
                {
                    break;
                }
            }
            //--если не хватило файлов для создания
            if (file_counter==0) 
            {
                // The reservation list is cleared so that a false result never comes with
                // documents to reserve.
                files_to_reserve=new List<FnsDocRequistes>();
                return false; //--false-сигнализирует о том, что архивы свежие закончились и больше обрабатывать нечего
            }
            //--перенос выполняется сначала в временную папку
            List<string> file_names_4_smev=new List<string>();
            //--контейнер где хранится подпись
            string sign_err="";
            RCSignaContext sc_ctx=null;
            if (fns311_mode!=FNS311OUTMODE.FNS311_SMEV_FNS && fns311_mode!=FNS311OUTMODE.FNS311_SMEV_SFR) {
                sc_ctx=new RCSignaContext();
                sc_ctx.init_sign_local(sc_conf,out sign_err);
            }
            //--задактириуем переменные
            string out_file_name="";
            string arg_line="";
            string ext_arch_name="MIFNS2.";
            string new_arch_name="";
            string arg_extention = ".arj";
            //--создание архива ЭА 
            try {
                // Encryption is switched on only for SBC batches in formats other than OUT_2, and
                // for the SED/SKD ("EN") batches. SFC ("BN") batches are signed and compressed but
                // not encrypted.
                bool is_enc=false;
                //--ищем имя для нового архива проверяя его на "детство"
                string arc_fname_ln="";
                // Up to 10 names are tried. Each try takes the next value of the daily counter, so
                // a name already registered in the database is skipped. If all 10 are taken, the
                // check below throws.
                for (int i=0;i<10;i++)
                {
                    // Reset on every try, so a failed try does not leave its suffix on the next
                    // one.
                    ext_arch_name="MIFNS2.";
                    //--формат имени AN<БК><YYMMDD><NN><nn>.arj
                    new_arch_name="AN"; //--тип передаваемого архива, равен "AN". Значения, отличные от "AN" не допустимы.
                    if (fns311_mode==FNS311OUTMODE.FNS311_SMEV_FNS || fns311_mode==FNS311OUTMODE.FNS311_SMEV_SFR) {
                        //--если это выкладка в СМЭВ - то слегка поменяем формат
                        if (fns311_mode==FNS311OUTMODE.FNS311_SMEV_FNS) {new_arch_name="NARS";}
                        else if (fns311_mode==FNS311OUTMODE.FNS311_SMEV_SFR) {new_arch_name="SFRS";}
                    }
                    else if (sbc_mode) //--если массив данных для архива совпадает с входным массивом для типа SBC - то выкладываем SBC
                    {
                        is_enc=true;
                        if (fns311_mode==FNS311OUTMODE.FNS311_OUT_C) {new_arch_name="C";}  //--архив документов исходящих типов: SBC,SFC
                        if (fns311_mode==FNS311OUTMODE.FNS311_OUT_D) {new_arch_name="D";}  //--архив документов исходящих типов: SBC,SFC
                        if (fns311_mode==FNS311OUTMODE.FNS311_OUT_2) {new_arch_name="BN"; is_enc=false;} //--архив документов исходящих типов: SBC,SFC,SED
                    }
                    else if (sfc_mode) {new_arch_name="BN";}      //--архив запросов по СФЗ
                    else {is_enc=true; new_arch_name="EN";}       //--архив ответов по СФЗ
                    //--
                    string arc_received_id=""; //--номер исходящего архива
                    string curr_date=now_date.ToString("yyMMdd");
                    if (fns311_mode==FNS311OUTMODE.FNS311_SMEV_FNS || fns311_mode==FNS311OUTMODE.FNS311_SMEV_SFR) {
                        //--исходящий codename для СМЭВ файлов влючает 4 цифры даты и 5 цифр индекса
                        curr_date=now_date.ToString("yyyyMMdd");
                        if (fns311_mode==FNS311OUTMODE.FNS311_SMEV_FNS) {arc_received_id=str_proc.get_ird_val(1011,"D5",false,0);} //--получаем данные счетчика за день для СМЭВ для FNS-311
                        if (fns311_mode==FNS311OUTMODE.FNS311_SMEV_SFR) {arc_received_id=str_proc.get_ird_val(1012,"D5",false,0);} //--получаем данные счетчика за день для СМЭВ
                        // The "D5" counter is zero-padded to 5 digits. A longer string means the
                        // day's value went past 99999, and no valid name can be built.
                        if (arc_received_id.Length>5) {throw new SystemException("Переполнение дневного счётчика исходящих архивов для FNS-SMEV-311! Значение вышло за 99999");}
                        arg_extention=".zip"; //--для смэва будем выкладывать zip-архивы
                    }
                    else if (fns311_mode!=FNS311OUTMODE.FNS311_OUT_C && fns311_mode!=FNS311OUTMODE.FNS311_OUT_D)
                    {
                        arc_received_id=str_proc.get_ird_val(1001,"D4",false,0); //--получаем данные счетчика за день
                        // The "D4" counter is padded to 4 digits. A 5-digit result means more than
                        // 9999 archives were made that day.
                        if (arc_received_id.Length>4) {throw new SystemException("Переполнение дневного счётчика исходящих архивов для FNS311! Значение вышло за 9999");}
                    }
                    //--
                    else if (fns311_mode==FNS311OUTMODE.FNS311_OUT_C || fns311_mode==FNS311OUTMODE.FNS311_OUT_D)
                    {
                        arc_received_id=str_proc.get_ird_val(1001,"D2",false,0); //--получаем данные счетчика за день
                        // Formats C and D allow only a 2-digit index, so more than 99 archives a
                        // day cannot be named.
                        if (arc_received_id.Length>2) {throw new SystemException("Переполнение дневного счётчика исходящих архивов для FNS311! Значение вышло за 99");}
                    }
                    //--
                    new_arch_name += bk_code + curr_date + arc_received_id; //--концатенируем names_elem для получения имени нового архива
                    new_arch_name+=arg_extention;
                    //--
                    if (arc_received_id.Length==4 && arc_received_id[0]=='0') {ext_arch_name += arc_received_id.Substring(1);}
                    else if (arc_received_id.Length==2) {ext_arch_name+="0"; ext_arch_name+=arc_received_id;}
                    else {ext_arch_name+=arc_received_id;}
                    //--
                    //--проверяем не ылы ли файлы загружены в БД раньше (1 проверка по ID архива)
                    db_factory.check_transp_for_dublies(new_arch_name,out arc_fname_ln);
                    if (arc_fname_ln=="") {break;} //--если наше имя не нашли - то выходим из проверки
                }
                if (arc_fname_ln!="") {throw new SystemException("Ошибка формирования имени исходящего тр.архива:"+arc_fname_ln);} //--если проверка не пройдена - то бросаем ошибку
                //--формируем список файлов для архива
                List<string> smev_zip_files_list=new List<string>();
                // Order per file: sign into the temporary copy, then gzip it in place, then
                // encrypt it in place. Each step works on the output of the one before. In SMEV
                // modes the file is only copied, with no signing or encryption.
                for (int n_arch = 0; n_arch < file_counter; n_arch++)
                {
                    file_names_4_smev.Add(Path.GetFileName(arch_arg1[n_arch]));
                    if (fns311_mode==FNS311OUTMODE.FNS311_SMEV_FNS || fns311_mode==FNS311OUTMODE.FNS311_SMEV_SFR) {
                        File.Copy(arch_arg1[n_arch],arch_arg[n_arch],true);
                        smev_zip_files_list.Add(arch_arg[n_arch]);
                    } else {                    
                        sc_ctx.sign_file(out sign_err,arch_arg1[n_arch],arch_arg[n_arch],sc_conf);
                        gzip_pack(arch_arg[n_arch]);
                        if (sc_to2!=null && is_enc) { //--шифруем, если есть необходимость
                            // Two or three recipients are passed together. Without sc_to2, or when
                            // encryption is not required, the file is still encrypted, but for
                            // sc_to alone.
                            RCSignaContact[] sc_to_crypt=null; //--если три конечника используем массив
                            if (sc_to3!=null) {sc_to_crypt=new RCSignaContact[3];} else {sc_to_crypt=new RCSignaContact[2];}
                            sc_to_crypt[0]=sc_to;
                            sc_to_crypt[1]=sc_to2;
                            if (sc_to3!=null) {sc_to_crypt[2]=sc_to3;}
                            sc_ctx.encrypt_file(out sign_err,arch_arg[n_arch],arch_arg[n_arch],sc_to_crypt);}
                        else {sc_ctx.encrypt_file(out sign_err,arch_arg[n_arch],arch_arg[n_arch],sc_to);}
                    }
                    //--формируем сигнал для дальнейшего уведомления в рабочую процедуру
                    input_files_processed_counter++;
                    _docs.Add(new CbDocEvtParams(arch_arg1[n_arch],"",new_arch_name,EDocIOType.DOC_OUT,-1,-1,input_files_processed_counter,initial_input_count,false));
                }
                //--смыкаем архив
                arg_line="a -e ";

                out_file_name=arch_tmp_dir_out+"\\"+new_arch_name;
                // Only SMEV batches build a zip through SharpZipLib. All other batches go through
                // the external ARJ archiver.
                if (arg_extention==".zip" && smev_zip_files_list.Count>0) {
                    //--при выкладке на СМЭВ - формируем zip без дополнительных подписей и упаковок
                    string err_msg="";
                    if (!make_out_zip_file(smev_zip_files_list,out_file_name,out err_msg)) {throw new SystemException(err_msg);}
                } else {
                    arg_line=arg_line+"\""+out_file_name+"\"";
                    // The mask takes every file with a 3-character extension in the session "in"
                    // folder. This is why the folder must hold only the copies of the current
                    // batch, and why they are deleted right after packing.
                    arg_line=arg_line+" \""+arch_tmp_dir+"\\*.???\"";
                    _run_proc(ln_arj_exe,arg_line);
                }
                //--удалить созданные временные файлы
                for (int n_arch = 0; n_arch < file_counter; n_arch++) {File.Delete(arch_arg[n_arch]);}
                //--проверяем результат
                if (!File.Exists(out_file_name)) {throw new SystemException("Ошибка создания результирующего файла - "+out_file_name);}
                //--получаем свойства данного архива
                trg_data=new FnsTranRequisites(new_arch_name);
                trg_data.file_count=file_counter;
                //--делаем резервную копию архива
                trg_data.full_reserv_path=backup_out_arch_file_311440(out_file_name,fns_conf,smev_311_conf,EFnsVolumeType.FNS_VOLUME_311,db_factory,EFns440OptOutEsSorting.FNS_OUT_440_SEL,fns311_mode);
                if (fns311_mode!=FNS311OUTMODE.FNS311_SMEV_FNS && fns311_mode!=FNS311OUTMODE.FNS311_SMEV_SFR) {
                    //--получаем подпись - создаём detached подпись от которой потом открестимся
                    sc_ctx.sign_file(out sign_err,out_file_name,out_file_name+"_",sc_conf); //--отдетаченная подпись
                }
            } finally {
                // Runs on success and on exceptions, so the signing context is never left open.
                if (sc_ctx!=null) {sc_ctx.close_all();sc_ctx=null;} //--обязательно освобождаем контекст подписи
            }
            //--удаляем имеющийся неподписанный архив (это оболочка для помещения в БД), вместо него помещаем ЭП отсепаренную от файла
            if (fns311_mode!=FNS311OUTMODE.FNS311_SMEV_FNS && fns311_mode!=FNS311OUTMODE.FNS311_SMEV_SFR) {
                // After this the archive path holds the signed container, not the raw ARJ file.
                // That container is what is registered and shipped.
                File.Delete(out_file_name); File.Move(out_file_name+"_",out_file_name);}

            string result_file_path=out_file_name; //--по умолчанию сохраняем файл листая ссылку (если архив отправлять по СМЭВ - то по умолчанию так и делаем)

            if (fns311_mode==FNS311OUTMODE.FNS311_SMEV_FNS || fns311_mode==FNS311OUTMODE.FNS311_SMEV_SFR) {
               //--формируем zip архив если имеются данные для вставки в CASE-контейнер - помещаем созданный zip-архив в имя
               trg_data.svk_att_f_name=Path.GetFileName(out_file_name);
               string smev_out_path=Path.Combine(tmp_cba_out_tran_dir,Path.GetFileName(out_file_name));
               // SMEV archives are moved into the cache folder for this session. That path is
               // stored so a later resend can find the zip again.
               File.Move(out_file_name,smev_out_path);
               out_file_name=smev_out_path;
               trg_data.smev_cba_zip_cache_path=out_file_name;
               result_file_path=out_file_name;
            } else {
                // With cancel_external_arch set, the inner archive is shipped as it is and
                // svk_att_f_name stays unset.
                if (fns_conf.cancel_external_arch) {
                    //--если задача не формировать внешний агрегированный архив - то просто пересохраняем имя архива
                } else {
                    result_file_path=arch_tmp_dir_out+"\\"+ext_arch_name;
                    arg_line="a -e ";
                    arg_line=arg_line+"\""+result_file_path+"\"";
                    arg_line=arg_line+" \""+out_file_name+"\"";
                    // The inner archive is wrapped once more into the external "MIFNS2.nnn"
                    // archive, and only that outer file is kept.
                    _run_proc(ln_arj_exe,arg_line);
                    File.Delete(out_file_name); //--удалить созданный ЭА - не надо
                    if (!File.Exists(result_file_path)) {throw new SystemException("Ошибка архивации результирующего файла - "+out_file_name);}
                    //--записываем внешнее имя архива
                    trg_data.svk_att_f_name=ext_arch_name;
                }
            }
            //--заносим полученный ЭА в БД
            result_files.Add(result_file_path);
            string smev_zapr_id=Guid.NewGuid().ToString().ToUpper();  //--запоминаем приготовленный Guid для отправляемого tran-архива
            result_files_smev_zapr_id.Add(smev_zapr_id);
            //--
            long ln1=(new FileInfo(result_file_path)).Length;
            // The transport record must be registered first, because every document record gets a
            // copy of its requisites, including tr_id.
            db_factory.register_tr_file_db(trg_data);
            //--резервируем все документы по трансп.архиву
            foreach (FnsDocRequistes fp in files_to_reserve) {
                fp.tran_file_data=new FnsTranRequisites(trg_data);
                db_factory.register_doc_file_db(fp);
            } //-- для резервирования 
            //--сохраняем ID-транспортного архива для последующей (возможной) записи свойств подтверждения
            result_files_tran_id.Add(trg_data.tr_id);
            //--готовим запись для журнала
            Fns311440NoteInfoOut_Stat rec_st=new Fns311440NoteInfoOut_Stat(trg_data.svk_att_f_name,new_arch_name,file_names_4_smev);
            rec_st.sess_id=sess_guid;
            if (fns311_mode==FNS311OUTMODE.FNS311_SMEV_FNS || fns311_mode==FNS311OUTMODE.FNS311_SMEV_SFR) {
                rec_st.is_smev_sended=true; //--выкладывается в смэв и не ожидает подтверждения (т.е. сразу пойдёт на закрытие)
                // When the zip is sent inside the envelope, no request id is written to the
                // statistics here.
                if (!use_smev_zip_transfer) { //--если не качаем zip-архив в конверте, а только XML-сообщение, то фиксируем в БД smev-изв-ние
                    rec_st.smev_zapros_id=smev_zapr_id; //--выкладывается в смэв и не ожидает подтверждения (т.е. сразу пойдёт на закрытие)
                }
                stat_smev_out_archs.Add(rec_st);
            } else  {stat_out_archs.Add(rec_st);} //--запись в журнал архива
            //--останавливаем таймер и записываем общее время ушедшее на обработку/формирование одного транспортного архива
            stw.Stop();
            //--проходимся по оставшимся структурам и дополняем временем Elapsed. (2) дополняем размером результата формирования
            foreach (CbDocEvtParams p in _docs) {
                // All documents of one archive share the archive's size, elapsed time and path.
                p.set_conv_size_bts(ln1);
                p.set_all_conv_time_span(stw.Elapsed);
                p.set_transp_conv_path(result_file_path);
            }
            // The caller keeps calling until false is returned. Each true means one archive was
            // built and its documents were registered.
            return true; //--true-сигнализирует что файл был успешно упакован и документы надо отметить как полностью обработанные
        }
        //----------------------------------------------------------------------------
        

        //--создание CBA-конверта для СМЭВ-сервера Минкомсвязи
        public bool create_cba_out_envelope(string zip_out_f_path,string backup_dir,string st_client_id,string st_id_request,out RCSmevOutMsgInfo smev_out_info,string req_guid="")
        {
            smev_out_info=new RCSmevOutMsgInfo(st_client_id,st_id_request);
            string zip_base_name=Path.GetFileName(zip_out_f_path);
            //--создаём пакет для файла
            string smev_fns_pack_path="";
            if (fns311_mode==FNS311OUTMODE.FNS311_SMEV_FNS) {
                smev_fns_pack_path=SmevCbaFactory.create_cba_out_envelope_smev_fns311(tmp_cba_out_dir,zip_out_f_path,st_client_id,st_id_request,smev_311_conf);
            } else if (fns311_mode==FNS311OUTMODE.FNS311_SMEV_SFR) {
                smev_fns_pack_path=SmevCbaFactory.create_cba_out_envelope_smev_sfr311(tmp_cba_out_dir,zip_out_f_path,st_client_id,st_id_request,smev_311_conf);
            }
            string tmp_cba_base_name=Path.GetFileName(smev_fns_pack_path);
            //--если всё получилось - то копируем в папку бекапа данные по CBA-транспортному контейнеру
            string backup_pack_path="";
            if (backup_dir!="") 
            {
                backup_pack_path=Path.Combine(backup_dir,tmp_cba_base_name);
                // The backup copy is tried up to 3 times, as passed to safe_copy_file.
                file_utils.safe_copy_file(smev_fns_pack_path,backup_pack_path,3);
                smev_out_info.set_cba_xml_backup_path(backup_pack_path);
            }
            smev_out_info.set_cba_cache_path(smev_fns_pack_path);
            //--сохраняем ЦБА-контейнер в папку для СМЭВ
            try {
                string smev_full_out_file="";
                if (fns311_mode==FNS311OUTMODE.FNS311_SMEV_FNS) {smev_full_out_file=smev_311_conf.get_fns_cba_out_xml;}
                else if (fns311_mode==FNS311OUTMODE.FNS311_SMEV_SFR) {smev_full_out_file=smev_311_conf.get_sfr_cba_out_xml;}
                // This Exception is caught by the SystemException handler below only if it is a
                // SystemException. A plain Exception is not, so it goes up to the caller.
                if (smev_full_out_file=="") {throw new Exception("Не задана папка для исходящих конвертов Адаптера СМЭВ Минкомсвязи!");}
                //--
                smev_full_out_file=Path.Combine(smev_full_out_file,tmp_cba_base_name);
                smev_out_info.set_cba_xml_path(smev_full_out_file);
                File.Copy(smev_fns_pack_path,smev_full_out_file,true);
            } catch (SystemException ex) {
                new REvent(ex).log();
                //--возникла внутренняя ошибка при создании конверта
                string locerr_txt=
                    "Исходящий конверт zip-архива (для адаптера-СМЭВ) - не сформирован!\r\n"+
                    "При формировании исходящего xml-конверта для адаптера СМЭВ при отправке архива "+zip_base_name+" - возникла ошибка: "+ex.Message;
                if (req_guid!="") {
                    locerr_txt=locerr_txt+"\r\n"+
                    "Чтобы вручную выложить сообщение для отправки адаптеру СМЭВ - скопируйте файл:\r\n"+
                    smev_fns_pack_path+"\r\n"+
                    "в папку отправки сообщений адаптера!";
                }
                if (req_guid!="") {
                    new REventReq(ELogLevel.UA_LOG_ERROR,"Операция не выполнена, произошла ошибка, подробности в журнале событий.",req_guid,true).log();}
                new REvent(ELogLevel.UA_LOG_ERROR,ELogType.UA_LOGT_SYSTEM,"Исходящий конверт для отправки "+zip_base_name+" через адаптер СМЭВ - не сформирован!",locerr_txt).log();
                // The error statistics get an entry only for unattended runs. A run started by a
                // request (req_guid set) reports through the request log instead.
                if (req_guid=="") {
                    Fns311440NoteInfoOut_ErrStat rec_st_err=new Fns311440NoteInfoOut_ErrStat();
                    rec_st_err.all_f_group=null;
                    rec_st_err.sess_id=sess_guid;             //--общий идентификатор данной сессии
                    rec_st_err.short_f_name=zip_base_name;
                    rec_st_err.short_err_txt=locerr_txt;
                    stat_smev_out_errors.Add(rec_st_err);
                }
                return false;
            }
            return true;
        }
        //--------------------------------------------------------------

        //--сформировать архив-эталон для проверки прохождения сообщений по СМЭВ
        public bool make_out_etalon_fns_sfr_req(out string out_msg)
        {
            out_msg="";
            //--создаём пакет для файла
            RCSmevOutMsgInfo smev_out_info=null;
            try {
                string target_client_id=Guid.NewGuid().ToString();
                string target_req_id="";
                string etalon_archive_name="";
                if (fns311_mode==FNS311OUTMODE.FNS311_SMEV_FNS) {
                    //--для FNS
                    target_req_id="00000000-0000-0000-0000-000000000001";
                    etalon_archive_name="NARSRRRRDDDDDDDDnnnnn.zip";
                }
                if (fns311_mode==FNS311OUTMODE.FNS311_SMEV_SFR) {
                    //--для SFR - эталонное сообщение с указанием SFR-отправителя
                    target_req_id="10b1cdfb-46c9-11f0-9211-1b5b382c3f4c"; //--гуид для проверки сообщений от SFR-системы
                    etalon_archive_name="SFRSRRRRDDDDDDDDnnnnn.zip";
                }
                if (!create_cba_out_envelope(etalon_archive_name,"",target_client_id,target_req_id,out smev_out_info)) {
                    out_msg="Ошибка формирования файла конверта для адаптера. Подробности в журнале событий.";
                    return false;
                }
            } catch(SystemException ex) {
                new REvent(ex).log();
                out_msg="Ошибка формирования файла конверта для адаптера. Подробности в журнале событий.";
                return false;
            }
            //--проверяем результат формировани6я
            if (smev_out_info!=null) {
                out_msg=smev_out_info.get_info_str(0);
            }
            return true; //--файл-эталон сформирован
        }
        //--------------------------------------------------------------

        //--повторно выложить подтверждение 'файл принят к обработке'
        // - формируем CBA-контейнер для отправки
        // - сохраняем его в выходную директорию адаптера для выкладывания сообщения о том, что файл-обещанный был принят и обработан
        public bool resend_ack_out(long tr_id,string req_guid,bool is_final)
        {
            string curr_tmpdir=tmp_cba_out_dir+"\\"+base_utils.create_file_guid()+"\\"; Directory.CreateDirectory(curr_tmpdir);
            try {
                //--получаем из БД реквизиты запроса
                string client_id="";
                string orig_req_id="";
                string short_tr_file="";
                string ack_id=Guid.NewGuid().ToString();
                //--читаем реквизиты
                NpgsqlDataReader dr1=null;
                // tr_id is a long, so building the query from it puts only digits into the SQL.
                db_conn.do_exec_query("SELECT smev_client_id, smev_zapros_id, tr_short_name FROM s_fns_files  WHERE _tr_file_id = "+tr_id.ToString(),out dr1,true,true);
                if (dr1.Read()) {
                    if (dr1["smev_client_id"]!=DBNull.Value) {client_id=dr1["smev_client_id"] as string;}
                    if (dr1["smev_zapros_id"]!=DBNull.Value) {orig_req_id=dr1["smev_zapros_id"] as string;}
                    if (dr1["tr_short_name"]!=DBNull.Value) {short_tr_file=dr1["tr_short_name"] as string;}
                }
                dr1.Close();
                // The request id and the archive name are required. A missing client id is only
                // warned about and replaced with a new GUID, so the confirmation can still be
                // built.
                if (orig_req_id=="" || short_tr_file=="") {throw new SystemException("В БД не найдены требуемые реквизиты принятого по СМЭВ архивного файла");}
                if (client_id=="") {
                    new REvent(ELogLevel.UA_LOG_WARN,ELogType.UA_LOGT_SYSTEM,"На принятый архив "+short_tr_file+" не найден ClientId","").log();
                    client_id=Guid.NewGuid().ToString();
                }
                //--формируем файл confirm-сообщения
                string smev_ack_path=curr_tmpdir+"ack_"+Path.GetFileNameWithoutExtension(short_tr_file)+".xml";
                EFns311OptInArchSorting conv_mode=EFns311OptInArchSorting.FNS_IN_SORT_311_SMEV_FNS;
                if (fns311_mode==FNS311OUTMODE.FNS311_SMEV_SFR) {conv_mode=EFns311OptInArchSorting.FNS_IN_SORT_311_SMEV_FSR;}
                //--
                string sys_id="";
                if (fns311_mode==FNS311OUTMODE.FNS311_SMEV_FNS) {sys_id=smev_311_conf.get_fns_sys_id;}
                if (fns311_mode==FNS311OUTMODE.FNS311_SMEV_SFR) {sys_id=smev_311_conf.get_sfr_sys_id;}
                //--
                SmevCbaFactory.create_fns311_smev_Response(conv_mode,client_id,ack_id,orig_req_id,smev_ack_path,sys_id);
                //--определяем куда копировать
                string dest_all_path="";
                if (fns311_mode==FNS311OUTMODE.FNS311_SMEV_FNS) {dest_all_path=smev_311_conf.get_fns_cba_out_xml;}
                if (fns311_mode==FNS311OUTMODE.FNS311_SMEV_SFR) {dest_all_path=smev_311_conf.get_sfr_cba_out_xml;}
                if (dest_all_path=="") {throw new SystemException("Папка адаптера-СМЭВ для отправляемых сообщений - не задана в настройках!");}
                dest_all_path=Path.Combine(dest_all_path,Path.GetFileName(smev_ack_path));
                // The target folder must already exist. It is not created, so a missing adapter
                // folder fails the operation.
                if (!Directory.Exists(Path.GetDirectoryName(dest_all_path))) {throw new SystemException("Папка адаптера-СМЭВ для отправляемых сообщения - не доступна!");}
                File.Copy(smev_ack_path,dest_all_path,true);
                new REventReq(ELogLevel.UA_LOG_INFO,"На принятый архив "+short_tr_file+" сформировано подтверждение для отправки через СМЭВ-адаптер",
                    "На принятый архив "+short_tr_file+" сформировано подтверждение для отправки через СМЭВ-адаптер:\r\n"+dest_all_path+"\r\n"+"Данный файл также находится в папке локального кэша:\r\n"+smev_ack_path,req_guid,is_final).log();
                return true;
            } catch (SystemException ex) {
                new REvent(ex).log();
                new REventReq(ELogLevel.UA_LOG_ERROR,"Операция не выполнена, произошла ошибка: "+ex.Message,req_guid,true).log();
                return false;
            } 
        }
        //--------------------------------------------------------------

        //--повторная отправка готового smev-tran-архива
        // - получаем путь к кэщированному архиву (назначенному при формировании для выкладывания из кэша в обмен с адаптером)
        // - формируем CBA-контейнер для отправки
        // - сохраняем его в выходную директорию адаптера, обновляем информацию в БД
        public bool resend_out_smev_arch(long tr_id,string req_guid,string tk_out_dir,bool is_final)
        {
            try {
                RCSmevOutMsgInfo smev_out_msg_info=null;
                //--если работаем без создания zip-архива для конверта, то ничего отправлять не надо - отправка уже была произведена при формировании транспортного архива
                if ((smev_311_conf.get_fns_zip_mode && fns311_mode==FNS311OUTMODE.FNS311_SMEV_FNS) 
                 || (smev_311_conf.get_sfr_zip_mode && fns311_mode==FNS311OUTMODE.FNS311_SMEV_SFR)) {
                    throw new SystemException("Текущие настройки RCollector не предполагают работу с Адаптером-СМЭВ!");
                }
                //--получаем путь к кэширующему каталогу
                string smev_path="";
                string full_tr_cache_path="";
                NpgsqlDataReader dr1=null;
                db_conn.do_exec_query("SELECT smev_tran_cache_path FROM s_fns_files WHERE _tr_file_id="+tr_id.ToString(),out dr1,true,true);
                if (dr1.Read() && dr1["smev_tran_cache_path"]!=DBNull.Value) {smev_path=dr1["smev_tran_cache_path"] as string;}
                dr1.Close();
                //--проверяем наличие файла транспортного контейнера в кэшэ
                if (smev_path=="") {throw new SystemException("Zip архив не удалось найти в папке локального кэша!\r\n Возможно прошло слишком много времени и файлы был удален автоматически!");}
                if(!File.Exists(smev_path)) {throw new SystemException("Zip архив не удалось найти в папке локального кэша!\r\n Возможно прошло слишком много времени и файл был удален автоматически!");}
                //--формируем директорию из которой будем перекачивать файл в директорию smev-адаптера (для чистоты процесса)
                full_tr_cache_path=Path.GetFileName(smev_path);
                // The cached zip is first copied into the transport output folder. The envelope
                // then refers to that copy, not to the cache.
                string dest_tmp_full_path=Path.Combine(file_utils.get_directory_name(tk_out_dir),full_tr_cache_path);
                File.Copy(smev_path,dest_tmp_full_path,true);
                //--создаём пакет для транспортного файла
                string target_client_id=Guid.NewGuid().ToString();
                // A resend always gets a new client id and request id, and both overwrite the
                // values stored in the database.
                string target_req_id=Guid.NewGuid().ToString().ToUpper();
                //--формируем сообщение что отправляется измененный файл
                if (create_cba_out_envelope(dest_tmp_full_path,"",target_client_id,target_req_id,out smev_out_msg_info,req_guid)) {
                    //--перезаписываем в БД отправленные данные адаптеру (ибо там могли быть некорректные данные ранее)
                    db_factory.save_client_id_zapr_id(tr_id,target_client_id,target_req_id,"",smev_out_msg_info.get_out_cba_path,System.DateTime.MinValue,true);
                    db_factory.set_tr_send_time(tr_id);
                } else {
                    return false;
                }
                if (smev_out_msg_info!=null) {
                    string title2="Архив "+full_tr_cache_path+" был повторно выложен на отправку адаптеру-СМЭВ";
                    string mess2=title2+"\r\n"+"Данные по оправке СМЭВ:\r\n"+smev_out_msg_info.get_info_str(3);
                    new REventReq(ELogLevel.UA_LOG_INFO,title2,mess2,req_guid,is_final).log();
                }
                return true; //--сообщение отправлено
            } catch (SystemException ex) {
                new REvent(ex).log();
                new REventReq(ELogLevel.UA_LOG_ERROR,"Операция не выполнена, произошла ошибка: "+ex.Message,req_guid,true).log();
                return false;
            }
        }
        //--------------------------------------------------------------
        
        //--копировать готовый архив в 12-й выходной каталог (или просмотреть и выдать false, если все файлы уже перенесены)
        public bool copy_tran_res(string tk_out_dir,out string full_res_arch_name,out RCSmevOutMsgInfo smev_out_msg_info)
        {
            //--сбрасываем выходные данные
            smev_out_msg_info=null;
            full_res_arch_name="";
            //--выходим если файлы закончились
            if (result_files_index>=result_files.Count) {return false;}
            //--
            string ln_tmp_a_file=result_files[result_files_index];
            full_res_arch_name=Path.Combine(file_utils.get_directory_name(tk_out_dir),Path.GetFileName(ln_tmp_a_file));
            try {
                if (fns311_mode==FNS311OUTMODE.FNS311_SMEV_FNS || fns311_mode==FNS311OUTMODE.FNS311_SMEV_SFR) {
                    // In SMEV modes a failed copy is only recorded, and processing goes on to the
                    // envelope and the send-time mark.
                    if (!file_utils.safe_copy_file(ln_tmp_a_file,full_res_arch_name,5)) {
                        //--в статистику по ошибкам
                        Fns311440NoteInfoOut_ErrStat rec_st_err=new Fns311440NoteInfoOut_ErrStat();
                        rec_st_err.all_f_group=null;
                        rec_st_err.sess_id=sess_guid;             //--общий идентификатор данной сессии
                        rec_st_err.short_f_name=Path.GetFileName(ln_tmp_a_file);
                        rec_st_err.short_err_txt="Ошибка копирования файла по пути - "+full_res_arch_name+"!\r\nВосстановите доступность конечной папки и скопируйте туда файл из кэша RCollector - "+ln_tmp_a_file;
                        stat_out_errors.Add(rec_st_err);
                        new REvent(ELogLevel.UA_LOG_ERROR,ELogType.UA_LOGT_SYSTEM,"Ошибка копирования трансп.архива в папку: "+Path.GetFileName(ln_tmp_a_file),rec_st_err.short_err_txt).log();
                    }
                    //--обновляем свойства в БД информации о папке, куда перенесли готовый СМЭВ-архив
                    string db_backup_dir=db_factory.get_backup_arch_dir_by_tr_id(result_files_tran_id[result_files_index]);
                    string client_id=Guid.NewGuid().ToString(); //--задаём новое гуид
                    string target_smev_req_id=result_files_smev_zapr_id[result_files_index]; //--сохраняем сгенерированный ранее
                    //--создаём ДВЕ записи - 1 - запись по транспортному файлов (tran-файл, 2 - подтверждение файла)
                    if (!use_smev_zip_transfer) { //--если отправляем не tran-архив, то надо считать, что сообщение уже отправлено с окончательной записью в БД
                        //--формируем ACK-сообщение
                        if (!create_cba_out_envelope(full_res_arch_name,db_backup_dir,client_id,target_smev_req_id,out smev_out_msg_info)) {
                            throw new SystemException("Исходящий конверт для адаптера СМЭВ не сформирован: "+Path.GetFileName(full_res_arch_name));}
                        //--обновляем запись - отправляемый ЭА (отправляется не tran-архив, а его заменить сообщающий о системе)
                        db_factory.save_client_id_zapr_id(result_files_tran_id[result_files_index],client_id,target_smev_req_id,"",smev_out_msg_info.get_out_cba_path,System.DateTime.MinValue,false);
                    }
                } else  {
                    if (!file_utils.safe_copy_file(ln_tmp_a_file,full_res_arch_name,5)) {throw new SystemException("Ошибка копирования файла по пути - "+full_res_arch_name+"!\r\nВосстановите доступность конечной папки и скопируйте туда файл из кэша RCollector - "+ln_tmp_a_file);}
                    // In the other modes the cached copy is removed only after a successful copy.
                    File.Delete(ln_tmp_a_file);
                }
                //--для двух любых режимов - помечаем в БД успешно выложенный ТА-архив
                db_factory.set_tr_send_time(result_files_tran_id[result_files_index]);
            } catch (SystemException ex) {
                //--в статистику по ошибкам
                Fns311440NoteInfoOut_ErrStat rec_st_err=new Fns311440NoteInfoOut_ErrStat();
                rec_st_err.all_f_group=null;
                rec_st_err.sess_id=sess_guid;             //--общий идентификатор данной сессии
                rec_st_err.short_f_name=Path.GetFileName(ln_tmp_a_file);
                rec_st_err.short_err_txt=ex.Message;
                stat_out_errors.Add(rec_st_err);
                new REvent(ex).log();
            }
            //--если дошло до сюда - то значит удалось выкладывание и такой архив больше не затрагивается
            result_files[result_files_index++]=full_res_arch_name; //--меняем значение на полное имя
            return true;
        }
        //--------------------------------------------------------------

        //--временные папки
        protected void init_dirs(string prog_dir)
        {
            //--папки для сборки архива
            sess_guid=base_utils.create_file_guid();
            arch_tmp_dir=prog_dir+"\\tmp_311out_"+sess_guid+"\\in";
            arch_tmp_dir_out=prog_dir+"\\tmp_311out_"+sess_guid;
            //--
            xsd_checker=new RCXsdCheckerFns(TrGlobal.StrExeDir+"\\xsd_schemas",fns_conf,smev_311_conf,EFnsVolumeType.FNS_VOLUME_311,EDocIOType.DOC_OUT,
                this.fns311_mode==FNS311OUTMODE.FNS311_SMEV_FNS,this.fns311_mode==FNS311OUTMODE.FNS311_SMEV_SFR);
            // A leftover folder with the same name is removed with its contents, so that the
            // archiver's mask finds no stale files.
            if (Directory.Exists(arch_tmp_dir_out)) {Directory.Delete(arch_tmp_dir_out,true);}
            Directory.CreateDirectory(arch_tmp_dir_out);
            if (!Directory.Exists(arch_tmp_dir_out)) {throw new SystemException("Не удалось инициализировать временную папку \""+arch_tmp_dir+"\"");}
            //--
            Directory.CreateDirectory(arch_tmp_dir);
            if (!Directory.Exists(arch_tmp_dir)) {throw new SystemException("Не удалось инициализировать временную папку \""+arch_tmp_dir_out+"\"");}
            //--готовим папку для детальных файлов SMEV
            tmp_cba_out_tran_dir=prog_dir+"\\311_out_tran_zip";
            if (!Directory.Exists(tmp_cba_out_tran_dir)) {Directory.CreateDirectory(tmp_cba_out_tran_dir);}
            // Timestamped subfolders with a GUID keep the files of different runs apart, so
            // clear_tmp_files can remove old runs by age.
            tmp_cba_out_tran_dir=tmp_cba_out_tran_dir+"\\"+DateTime.Now.ToString("yyyy_MM_dd_HH_mm_ss_")+base_utils.create_file_guid();
            Directory.CreateDirectory(tmp_cba_out_tran_dir);
            //--готовим папку для детальных файлов SMEV
            tmp_cba_out_dir=prog_dir+"\\311_out_xml";
            if (!Directory.Exists(tmp_cba_out_dir)) {Directory.CreateDirectory(tmp_cba_out_dir);}
            tmp_cba_out_dir=tmp_cba_out_dir+"\\"+DateTime.Now.ToString("yyyy_MM_dd_HH_mm_ss_")+base_utils.create_file_guid();
            Directory.CreateDirectory(tmp_cba_out_dir);
        }
        //--------------------------------------------------------------

        //--очистить временные папки сборки
        public void clear_tmp_files()
        {
            try {
                //--временная папка сборки
                Directory.Delete(arch_tmp_dir_out,true);
                string err_txt="";
                //--временные папки общей сборки файловых архивов zip и т.д.
                file_utils.clear_subfolder_older(Path.GetDirectoryName(tmp_cba_out_dir)+"\\",20,"",out err_txt);
                //--cba-транспортные zip-архивы
                if (err_txt!="") {new REvent(ELogLevel.UA_LOG_WARN,ELogType.UA_LOGT_SYSTEM,"Ошибка очистки временной папки для 311-п",err_txt).log();}                
                file_utils.clear_subfolder_older(Path.GetDirectoryName(tmp_cba_out_tran_dir)+"\\",20,"",out err_txt);
                //--общие папки с файлами отправляемыми адаптеру
                if (err_txt!="") {new REvent(ELogLevel.UA_LOG_WARN,ELogType.UA_LOGT_SYSTEM,"Ошибка очистки временной папки для 311-п",err_txt).log();}                
            } catch(Exception ex)
            {
                new REvent(ELogLevel.UA_LOG_WARN,ELogType.UA_LOGT_SYSTEM,"Ошибка:"+ex.Message,"").log();
            }
        }
        //--сформировать тестовый набор исходящих файлов для тестирования
        public static void test_gen_out(string source_file_name)
        {
            string target_dir=Path.GetDirectoryName(source_file_name);
            string fname1=Path.GetFileNameWithoutExtension(source_file_name);
            for (int i=2;i<1000;i++)
            {
                // The source name must have at least 40 characters, or Substring throws. Copies
                // are numbered 0002 to 0999, and File.Copy throws if a target name already exists.
                string tmp_f=fname1.Substring(0,40);
                tmp_f+=i.ToString("D4");
                tmp_f+="_100.xml";
                File.Copy(source_file_name,Path.Combine(target_dir,tmp_f));
            }
        }
        //--------------------------------------------------------------

        
        //--упаковка имеющихся в массиве файлов в новом для реквизита smev
        protected bool make_out_zip_file(List<string> files,string dest_file,out string err_msg)
        {
            err_msg="";
            try {
                //--создание zip-вновь
                FileStream f_out = new FileStream(dest_file,FileMode.Create,FileAccess.Write,FileShare.Read);
                ZipOutputStream z_out_stream = new ZipOutputStream(f_out);
                // Zip64 is off, so the archive is written in the classic zip format.
                z_out_stream.UseZip64=ICSharpCode.SharpZipLib.Zip.UseZip64.Off;
                //--производим запись списка файлов в архив
                for (int i=0;i<files.Count;i++) {
                    byte[] in_src_bytes=File.ReadAllBytes(files[i]);
                    ZipEntry entry_out=new ZipEntry(Path.GetFileName(files[i]));
                    z_out_stream.PutNextEntry(entry_out);
                    z_out_stream.Write(in_src_bytes,0,in_src_bytes.Length);
                    z_out_stream.CloseEntry();
                }
                //--сбрасываем
                f_out.Flush();
                // Closing the zip stream writes the central directory and also closes the
                // underlying file stream.
                z_out_stream.Close();
            } catch(Exception ex) {
                //--возвращаем сообщение об ошибке
                err_msg="Ошибка упакавки в zip: " + ex.Message;
                return false;
            }
            return true;
        }
        //----------------------------------------------------------------------------
    }
}
