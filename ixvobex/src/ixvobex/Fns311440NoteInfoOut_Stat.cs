/*
 * Tracks one outgoing archive of documents and the receipts that come back for it. An instance is
 * created from the archive names and document list, or is copied or restored from XML. The check_*
 * methods then update is_kvit_ok and kvit_result as SMEV adapter receipts, send faults and
 * incoming processing receipts arrive. Every matching check calls signal_kvit_time_update, which
 * keeps only the first receipt time. Once check_in_kvit matches, was_kvt_afn is set and the two
 * SMEV receipt handlers stop changing the result.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.IO;

namespace ixvobex
{
    // ----------------------------------------------------------------------------------
    // Fns311440NoteInfoOut_Stat
    // ----------------------------------------------------------------------------------
    public class Fns311440NoteInfoOut_Stat
    {
        // Объект содержит статистику по исходящему ИМ-пакету с документами для ФНС/СФР

        protected const string xml_class_name = "Fns311440NoteInfoOut_Stat";

        #region ФАЙЛОВЫЕ ДАННЫЕ


        // идентификатор сессии при формировании отправки
        public string sess_id = "";

        // простое имя архива в который упакованы файлы для отправки ИФНС
        public string att_f_name = "";

        // простое имя архива с запросом (см. Module_Fns311440_FnsZapros)
        public string tr_f_name = "";

        // момент создания документа-источника (IM-архива)
        public DateTime t_create = DateTime.MinValue;

        #endregion

        // ----------------------------------------------------------------------------------
        #region ПЕРЕМЕННЫЕ 

        // время первого квитирования
        protected DateTime t_kvit_proc = DateTime.MinValue;

        /// <summary>
        /// Overwritten by every matching check call, so it reflects the latest receipt, while
        /// t_kvit_proc keeps the first one.
        /// </summary>
        public bool is_kvit_ok = false;
        protected string kvit_result = "";

        /// <summary>
        /// A true value with an empty smev_zapros_id makes is_smev_sended_zip_through true, which
        /// hides kvit_result behind a placeholder.
        /// </summary>
        public bool is_smev_sended = false; // отправлен ли был реально архив

        public string smev_zapros_id = "";   // id отправки адаптеру

        protected int f_count = 0;  // кол-во документов в отправке
        public int warn_count = 0;

        public int get_f_count
        {
            get { return f_count; }
        }

        // имена файлов документов в отправке
        protected List<string> file_names = new List<string>();
        public List<string> get_file_names
        {
            get { return file_names; }
        }

        // появилось ли уже квитирование от ИФНС? - если да - то не надо разбирать повторные адаптера SMEV
        protected bool was_kvt_afn = false;

        // пока квита нет - DateTime.MinValue, когда появился - это время,
        //    когда сработал триггер квитирования
        public DateTime initial_kvit_update_time
        {
            get { return t_kvit_proc; }
        }
        #endregion 

        #region ЧТЕНИЕ/ПАРСИНГ ДАННЫХ - ПЕРВОНАЧАЛЬНЫЙ МЕТОД
        /// <summary>
        /// Copies every field, and file_names gets a new list with the same strings, so changing
        /// one instance's list leaves the other's alone.
        /// </summary>
        public Fns311440NoteInfoOut_Stat(Fns311440NoteInfoOut_Stat other)
        {
            this.sess_id = other.sess_id;
            this.att_f_name = other.att_f_name;
            this.tr_f_name = other.tr_f_name;
            this.t_create = other.t_create;
            this.t_kvit_proc = other.t_kvit_proc;

            this.is_kvit_ok = other.is_kvit_ok;
            this.kvit_result = other.kvit_result;

            this.f_count = other.f_count;
            this.warn_count = other.warn_count;

            this.file_names = new List<string>();
            for (int ifn = 0; ifn < other.file_names.Count; ifn++)
                this.file_names.Add(other.file_names[ifn]);

            this.is_smev_sended = other.is_smev_sended;
            this.smev_zapros_id = other.smev_zapros_id;
            this.was_kvt_afn = other.was_kvt_afn;
        }

        /// <summary>
        /// Restores from get_xml_val output, and file_names is rebuilt by appending one entry per
        /// element of that name. f_count is read separately and is not recomputed from the list.
        /// With no root element all fields stay at defaults.
        /// </summary>
        public Fns311440NoteInfoOut_Stat(string xml_val)
        {
            XmlDocument doc = new XmlDocument();
            StringReader sr = new StringReader(xml_val);
            doc.Load(sr);

            XmlNode root_note = doc.GetElementsByTagName(xml_class_name)[0];
            if (root_note == null)
                return;

            for (int i = 0; i < root_note.ChildNodes.Count; i++)
            {
                XmlElement child_elem = (XmlElement)root_note.ChildNodes[i];
                string val = child_elem.InnerText;

                if (child_elem.Name == "sess_id")
                    sess_id = val;

                if (child_elem.Name == "att_f_name")
                    att_f_name = val;

                if (child_elem.Name == "tr_f_name")
                    tr_f_name = val;


                if (child_elem.Name == "t_create")
                    t_create = xml_utils.read_date_time_type1(val);

                if (child_elem.Name == "t_kvit_proc")
                    t_kvit_proc = xml_utils.read_date_time_type1(val);


                if (child_elem.Name == "is_kvit_ok")
                    is_kvit_ok = bool.Parse(val);

                if (child_elem.Name == "kvit_result")
                    kvit_result = val;

                if (child_elem.Name == "f_count")
                    f_count = int.Parse(val);
                if (child_elem.Name == "warn_count")
                    warn_count = int.Parse(val);

                if (child_elem.Name == "file_names")
                    file_names.Add(val);


                if (child_elem.Name == "is_smev_sended")
                    is_smev_sended = bool.Parse(val);

                if (child_elem.Name == "smev_zapros_id")
                    smev_zapros_id = val;

                if (child_elem.Name == "was_kvt_afn")
                    was_kvt_afn = bool.Parse(val);

            }
        }

        /// <summary>
        /// t_kvit_proc and was_kvt_afn are written too, so a restored instance keeps the first
        /// receipt time and stays closed to later SMEV receipts.
        /// </summary>
        public string get_xml_val()
        {
            string begin_prefix = xml_class_name;

            string result =
                "<" + begin_prefix + ">\r\n" +
                xml_utils.form_child_elem_value("sess_id", this.sess_id) +
                xml_utils.form_child_elem_value("att_f_name", this.att_f_name) +
                xml_utils.form_child_elem_value("tr_f_name", this.tr_f_name) +
                xml_utils.form_child_elem_value_date_time1("t_create", this.t_create) +
                xml_utils.form_child_elem_value_date_time1("t_kvit_proc", this.t_kvit_proc) +
                xml_utils.form_child_elem_value("is_kvit_ok", this.is_kvit_ok.ToString()) +
                xml_utils.form_child_elem_value("kvit_result", this.kvit_result) +
                xml_utils.form_child_elem_value("f_count", this.f_count.ToString()) +
                xml_utils.form_child_elem_value("warn_count", this.warn_count.ToString()) +
                xml_utils.form_string_list_value("file_names", this.file_names) +
                xml_utils.form_child_elem_value("is_smev_sended", this.is_smev_sended.ToString()) +
                xml_utils.form_child_elem_value("smev_zapros_id", this.smev_zapros_id) +
                xml_utils.form_child_elem_value("was_kvt_afn", this.was_kvt_afn.ToString()) +
            "</" + begin_prefix + ">\r\n";

            return result;
        }


        /// <summary>
        /// Names are uppercased and sorted, so file_names may differ from doc_f_names in order and
        /// case, and f_count is the input count, duplicates included. sess_id and smev_zapros_id
        /// stay empty here.
        /// </summary>
        public Fns311440NoteInfoOut_Stat(string _att_f_name, string _tr_f_name, List<string> doc_f_names)
        {
            att_f_name = _att_f_name;
            tr_f_name = _tr_f_name;

            f_count = doc_f_names.Count;
            t_create = DateTime.Now;

            for (int idx = 0; idx < doc_f_names.Count; idx++)
                file_names.Add(doc_f_names[idx].ToUpper());

            file_names.Sort();


        }


        #endregion

        #region ЧТЕНИЕ/ПАРСИНГ ДАННЫХ - СИНХРОНИЗАЦИОННЫЕ МЕТОДЫ ДЛЯ КВИТИРОВАНИЙ ВНЕШНИХ

        // задача - синхронизировать информацию СМЭВ файла об отправлении со статистической информацией по нему

        // обработка СМЭВ-квитанции по 311-П
        public void check_smev_Kvit311Response_data(cb_workflow.Cb311InSmevFileEnumerator.CbaKvit311Response kvit_21)
        {
            // Adapter receipts are ignored after check_in_kvit has matched an incoming processing
            // receipt.
            if (was_kvt_afn)
                return;

            if (kvit_21.st_kod_obr == "1") // документ был доставлен и прошел обработку
            {
                is_kvit_ok = true;

                string adr = "";
                // The addressee comes from a case-sensitive prefix of tr_f_name: a name starting
                // with SFR yields a result naming СФР, while a name with neither prefix leaves the
                // addressee blank.
                if (tr_f_name.StartsWith("NAR"))
                    adr = "ФНС";

                if (tr_f_name.StartsWith("SFR"))
                    adr = "СФР";

                kvit_result = "Доставлен по СМЭВ в " + adr + " (КодОбр==1)";
            }
            else
            {
                is_kvit_ok = false;
                // Any code other than 1 is a rejection, and the error text is appended only when
                // it is not empty.
                kvit_result = "Отклонен по СМЭВ, КодОбр=" + kvit_21.st_kod_obr;
                if (kvit_21.err_msg != "")
                    kvit_result += ", текст ошибки=" + kvit_21.err_msg;
            }

            signal_kvit_time_update(DateTime.Now);
        }

        // обработка СМЭВ-квитанции по 440-П
        public void check_smev_kvit21_data(cb_workflow.Cb440InSmevFileEnumerator.CbaKvit21 kvit_21)
        {
            if (was_kvt_afn)
                return;

            // проверяем - нет ли ошибки - если есть - то выдаем ее 
            if (kvit_21.is_error_more_zero_type())
            {
                // In the case flagged by is_error_more_zero_type, code 0 or 00 counts as delivered
                // and any other code as rejected, with err_text appended if present. This branch
                // returns before the code-1 check below.
                if (kvit_21.st_kod_obr == "0" || kvit_21.st_kod_obr == "00")
                {
                    is_kvit_ok = true;
                    kvit_result = "Доставлен в ФНС (" + kvit_21.st_date_time_poluch + ")";
                }
                else
                {
                    is_kvit_ok = false;
                    kvit_result = "Отклонен в ФНС (" + kvit_21.st_date_time_poluch + "), КодОбр=" + kvit_21.st_kod_obr;
                    if (kvit_21.err_text != "")
                        kvit_result += ", " + kvit_21.err_text;
                }

                signal_kvit_time_update(DateTime.Now);

                return;
            }


            // СМЭВ-Адаптер не занимается пометкой флагом того, 
            // что доставлены уже и отправлено СМЭВ-квитирование
            if (kvit_21.st_kod_obr == "1") // документ был доставлен и прошел обработку
            {
                // Outside that case only code 1 means delivered, so code 0 here, for example, is
                // recorded as a rejection.
                is_kvit_ok = true;
                kvit_result = "Доставлен в ФНС (" + kvit_21.st_date_time_poluch + ")";
                signal_kvit_time_update(DateTime.Now);
            }
            else
            {
                is_kvit_ok = false;
                kvit_result = "Отклонен в ФНС (" + kvit_21.st_date_time_poluch + "), КодОбр=" + kvit_21.st_kod_obr;
                signal_kvit_time_update(DateTime.Now);
            }
        }

        // ошибка отправки: сверяем имя архива и id запроса к адаптеру
        public void check_smev_fault_data(string arch_file_name, string zapros_id)
        {
            // The archive name is compared case-insensitively, but the request id must match
            // exactly, and both must match before the send is marked as failed.
            if (tr_f_name.ToLower() == arch_file_name.ToLower()) // имена файлов совпало
            {
                if (zapros_id == smev_zapros_id)
                {
                    is_kvit_ok = false;
                    kvit_result = "Файл архива не был отправлен адаптером Минкомсвязи";

                    // пометка о том, что проблема произошла с непосредственной отправкой архива в ИФНС
                    signal_kvit_time_update(DateTime.Now);
                }
            }
        }

        /// <summary>
        /// Matches an incoming processing receipt to this archive by name: tr_f_name without its
        /// extension, uppercased, must equal related_f_name uppercased. For example, tr_f_name
        /// NAR_X.ZIP gives NAR_X, which matches related_f_name nar_x but not NAR_X.ZIP. An empty
        /// tr_f_name matches nothing.
        /// </summary>
        public void check_in_kvit(Fns311440NoteInfoIn_KvitStat in_kvit)
        {
            string f_name = "";
            if (tr_f_name != "")
                f_name = Path.GetFileNameWithoutExtension(tr_f_name).ToUpper();
            else
                return;

            if (in_kvit.related_f_name.ToUpper() == f_name.ToUpper())
            {
                // An error receipt makes the result failed, and the receipt's own creation time,
                // not the current time, is offered as the first receipt time.
                is_kvit_ok = !in_kvit.is_error_kvit;

                kvit_result = in_kvit.kvit_result;
                signal_kvit_time_update(in_kvit.t_create);

                // отмечаем, что квитанция уже отражена в исходящем
                in_kvit.was_outgoing_info_printed = true;
                // квитирование от ИФНС получено - повторные квитанции адаптера не разбираем
                was_kvt_afn = true;
            }
        }

        /// <summary>
        /// Keeps the first time passed in and ignores later ones; DateTime.MinValue marks that no
        /// receipt has arrived yet.
        /// </summary>
        protected void signal_kvit_time_update(DateTime new_time)
        {
            // записать первое время - последующие игнорировать..
            if (t_kvit_proc == DateTime.MinValue)
                t_kvit_proc = new_time;
        }

        /// <summary>
        /// These prefix checks uppercase the name first, so a lowercase nar prefix also counts.
        /// is_smev_sended_6952 checks the prefix BNK_ and does not read is_smev_sended.
        /// </summary>
        public bool is_smev_fns()
        {
            if (tr_f_name.ToUpper().StartsWith("NAR")) // архив для ФНС
                return true;
            return false;
        }
        public bool is_smev_sfr()
        {
            if (tr_f_name.ToUpper().StartsWith("SFR")) // архив для СФР
                return true;
            return false;
        }
        public bool is_smev_sended_6952()
        {
            if (tr_f_name.ToUpper().StartsWith("BNK_")) // архив с префиксом BNK_
                return true;
            return false;
        }

        /// <summary>
        /// True when the archive was sent but no adapter request id is recorded.
        /// </summary>
        public bool is_smev_sended_zip_through()
        {
            if (is_smev_sended && smev_zapros_id == "")
                return true;
            return false;
        }

        /// <summary>
        /// Returns a fixed no-data placeholder in the case above, otherwise the stored result text.
        /// </summary>
        public string get_kvit_result()
        {
            if (is_smev_sended_zip_through())
                return "<Нет Данных>";
            else
                return kvit_result;
        }

        #endregion 

    }
}
