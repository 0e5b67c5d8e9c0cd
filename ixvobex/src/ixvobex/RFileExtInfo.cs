/*
 * Builds human-readable text about a message list element and carries the data of the receipts
 * attached to it. RFileExtInfo has two text builders. get_print_header_IES returns a one-line
 * header for an IES1/IES2 receipt on an outgoing report. fill_formatted_text assembles a
 * multi-line description and stores it in prop_formatted_text. Both read fields of an
 * RMessageListElem, and when the element has a tag id they look the form tag up in the global tag
 * collection under TrGlobal.f_data_global_locker. RQvitStruct holds one receipt, and
 * fill_formatted_text lists an array of them plus an optional T-receipt.
 */
using System;

namespace ixvobex
{
    public class RFileExtInfo
    {
        public String prop_formatted_text = "";
        public String short_string = "";
        public String long_string = "";
        public RFileExtInfo()
        { }
        /// <summary>
        /// Copies the three text fields and f_oid field by field, so the new object can be edited
        /// without touching the source.
        /// </summary>
        public RFileExtInfo (RFileExtInfo other)
        {
            prop_formatted_text = other.prop_formatted_text;
            short_string = other.short_string;
            long_string = other.long_string;
            f_oid = other.f_oid;
        }
        public UInt32 f_oid;
        /// <summary>
        /// Appends parts to one string in a fixed order: receipt kind, "on outgoing report", an
        /// optional report qualifier, the form code and the report date. For example, with is_ies1
        /// true, a G_REP element, a tag whose OKUD is "ab" and a set doc_date, the result ends with
        /// the quoted head-report word, " по ф.AB" and ", отч.дата:" followed by the short date.
        /// </summary>
        public string get_print_header_IES(RMessageListElem full_elem, bool is_ies1, bool is_ies2)
        {
            String st_info = "Квитанция";
            // Only is_ies1 is checked, so any call with is_ies1 false gets the IES2 label,
            // whatever is_ies2 holds.
            if (is_ies1)
            {
                st_info += " ИЭС1";
            }
            else
            {
                st_info += " ИЭС2";
            }
            st_info += " на исходящий отчет";

            // The two checks test distinct enum values, so at most one qualifier is added, and any
            // other document type gets none.
            if (full_elem.doc_internal_type == EDocType.DOC_TYPE_KLICO_G_REP)
            {
                st_info += " \"ГОЛОВНОЙ\"";
            }
            if (full_elem.doc_internal_type == EDocType.DOC_TYPE_KLICO_K_REP)
            {
                st_info += " \"СВОДНЫЙ\"";
            }
            String code_form_okud = "";
            // A tag id of -1 means no form tag. In that case the tag lookup is skipped and the
            // form part is left out of the header.
            if (full_elem.tag_id != -1)
            {
                // get tag info
                RCTagCollection tag_collection = null;
                // The lock covers only fetching the collection from the shared global data. The
                // lookup by id then runs on the returned collection outside the lock.
                lock (TrGlobal.f_data_global_locker)
                {
                    tag_collection = TrGlobal.f_data_global.get_form_tags(true);
                }
                RCFormTag tag = null;
                if (tag_collection != null)
                {
                    tag = tag_collection.get_tag_by_id(full_elem.tag_id);
                }

                if (tag != null)
                {
                    code_form_okud = tag.get_okud();
                }
            }
            // The code stays empty when the collection is null or the tag id is not found, and
            // then the form-code part is omitted.
            if (code_form_okud != "")
            {
                st_info += " по ф.";
                st_info +=code_form_okud.ToUpper();
            }
            string dt_txt = "";
            // DateTime.MinValue marks "no date". Date drops the time part, and ToShortDateString
            // formats the date in the current culture.
            if (full_elem.doc_date != DateTime.MinValue)
            {
                dt_txt = full_elem.doc_date.Date.ToShortDateString();
                st_info += ", отч.дата:";
                st_info += dt_txt;
            }
            return st_info;
        }

        /// <summary>
        /// Builds the description section by section, each line ending in CRLF, and changes nothing
        /// but prop_formatted_text, which is set at the very end. qvits and tk_kvit_info may be
        /// null, and then their lines are skipped.
        /// </summary>
        public void fill_formatted_text(RMessageListElem full_elem, RQvitStruct[] qvits, RQvitStruct tk_kvit_info)
        {
            string txt_str = "";
            string txt_tmp = "";
            // тип входящего/исходящего документа
            txt_str += "ТИП: ";
            // Every io type other than DOC_IN is labelled as outgoing.
            if (full_elem.doc_io_type == EDocIOType.DOC_IN)
            {
                txt_str += "входящий, ";
            }
            else
            {
                txt_str += "исходящий, ";
            }
            txt_str += base_utils.EDocType_to_str(full_elem.doc_internal_type);
            txt_str += "\r\n";
            // добавить инфу по тэгу на форму если есть
            if (full_elem.tag_id != -1)
            {
                // get tag info
                RCTagCollection tag_collection = null;
                lock (TrGlobal.f_data_global_locker)
                {
                    tag_collection = TrGlobal.f_data_global.get_form_tags(true);
                }
                RCFormTag tag = null;
                if (tag_collection != null)
                {
                    tag = tag_collection.get_tag_by_id(full_elem.tag_id);
                }

                // If the collection is missing or has no tag with this id, a "not set" placeholder
                // is printed. A tag id other than -1 therefore always yields a tag line.
                if (tag != null)
                {
                    txt_tmp = (tag.get_name() + " (" + tag.get_okud() + ")");
                }
                else
                {
                    txt_tmp = "<НЕ ЗАДАН>";
                }

                txt_str += "Тэг формы:";
                txt_str += txt_tmp;
                txt_str += "\r\n";
            }
            // имя файла
            txt_str += "Имя файла:";
            txt_str += full_elem.f_short_name;
            txt_str += "\r\n";
            // транспортный реквизит
            if (full_elem.is_rex_item && full_elem.tk_req != "")
            {
                // The transport requisite is printed only for rex items whose value is non-empty.
                txt_str += full_elem.tk_req;
                txt_str += "\r\n";
            }
            // GUID если есть
            if (full_elem.file_guid != "")
            {
                txt_str += "Уник.ИД ";
                txt_str += full_elem.file_guid;
                txt_str += "\r\n";
            }

            //  дата обработки
            txt_str += "Время обработки файла в RCollector:";
            txt_tmp = "<НЕТ ИНФОРМАЦИИ>";
            // The processing time comes from rex_dt_create for rex items and from dt_create
            // otherwise. If the chosen field is MinValue, the placeholder remains, and the other
            // field is not used as a fallback.
            if (full_elem.is_rex_item)
            {
                if (full_elem.rex_dt_create != DateTime.MinValue)
                {
                    txt_tmp = full_elem.rex_dt_create.ToString();
                }
            }
            else
            {
                if (full_elem.dt_create != DateTime.MinValue)
                {
                    txt_tmp = full_elem.dt_create.ToString();
                }
            }
            txt_str += txt_tmp;
            txt_str += "\r\n";
            // правило
            txt_tmp = "<НЕТ ИНФОРМАЦИИ>";
            // The rule line appears only when both the id and the name are set.
            if (full_elem.rule_id != -1 && full_elem.rule_str_name != "")
            {
                txt_str += "Обработано в правиле :\"";
                txt_str += full_elem.rule_str_name;
                txt_str += " (";
                txt_str += full_elem.rule_id.ToString();
                txt_str += ")";
                txt_str += "\"\r\n";
            }
            //  дата отчёта
            if (full_elem.doc_date != DateTime.MinValue)
            {
                // For IES1/IES2 receipts, the date label says the date belongs to the source
                // document the receipt refers to.
                if (full_elem.doc_internal_type == EDocType.DOC_TYPE_KLICO_IES1 || full_elem.doc_internal_type == EDocType.DOC_TYPE_KLICO_IES2)
                {
                    txt_str += "ОТЧЕТНАЯ ДАТА ИСХОДНОГО ДОКУМЕНТА:";
                }
                else
                {
                    txt_str += "ОТЧЕТНАЯ ДАТА ДОКУМЕНТА:";
                }

                txt_str += full_elem.doc_date.Date.ToShortDateString();
                txt_str += "\r\n";
            }
            // если реквизиты документа заданы
            if (full_elem.str_doc_req != "")
            {
                // Report and receipt types label their requisites as report type plus OKUD form
                // code, and all other types as form code only.
                if (full_elem.doc_internal_type == EDocType.DOC_TYPE_KLICO_G_REP || full_elem.doc_internal_type == EDocType.DOC_TYPE_KLICO_K_REP ||
                    full_elem.doc_internal_type == EDocType.DOC_TYPE_KLICO_IES1 || full_elem.doc_internal_type == EDocType.DOC_TYPE_KLICO_IES2)
                {
                    txt_str += "РЕКВИЗИТЫ (тип отчета, код формы ОКУД):";
                }
                else
                {
                    txt_str += "РЕКВИЗИТЫ (код формы):";
                }
                txt_str += full_elem.str_doc_req;
                txt_str += "\r\n";
            }
            // добавить квитанции IES1 и IES2 для исходящих документов
            txt_str += "\r\n";

            // The delivery status, processing status and receipt listing are built only for DOC_IN
            // elements. Other elements get just the blank separator line.
            if (full_elem.doc_io_type == EDocIOType.DOC_IN)
            {
                //PIF_ZNO5
                if (full_elem.is_p5)
                {
                    // добавить статус доставки (ворд)
                    txt_str += "СТАТУС ОТПРАВКИ ЕПВВ: ";

                    // In the P5 branch, ERROR gives the negative word and OK gives the positive
                    // word, while any other status adds no word. A comma is added only when
                    // transaction text follows. The transaction text and "; " are always appended.
                    if (full_elem.rex_status == ERexDelivStatus.DOC_REX_DLV_ERROR)
                    {
                        txt_str += "Отрицательный";
                        if (full_elem.p5_tran_status_txt != "")
                        {
                            txt_str += ", ";
                        }
                    }
                    if (full_elem.rex_status == ERexDelivStatus.DOC_REX_DLV_OK)
                    {
                        txt_str += "Положительный";
                        if (full_elem.p5_tran_status_txt != "")
                        {
                            txt_str += ", ";
                        }
                    }

                    txt_str += full_elem.p5_tran_status_txt;
                    txt_str += "; ";

                    // добавить статус доставки формы ЕПВВ
                    if (full_elem.p5_tran_ext_status_txt != "")
                    {
                        txt_str += "\r\n" + "Расширенная информация (ЕПВВ): " + full_elem.p5_tran_ext_status_txt + "\r\n";
                    }
                }
                else
                {

                    // добавить статус доставки (ворд)
                    txt_str += "СТАТУС ОБРАБОТКИ ГУ ЦБ: ";
                    // In the non-P5 branch, each of the three statuses adds one sentence, and any
                    // other status value adds nothing after the label.
                    if (full_elem.rex_status == ERexDelivStatus.DOC_REX_DLV_NOT_SET)
                    {
                        txt_str += "квитанций ТКвит не приходило.";
                    }
                    if (full_elem.rex_status == ERexDelivStatus.DOC_REX_DLV_ERROR)
                    {
                        txt_str += "Транспортный конверт не принят системой;";
                    }
                    if (full_elem.rex_status == ERexDelivStatus.DOC_REX_DLV_OK)
                    {
                        txt_str += "Транспортный конверт принят системой;";
                    }
                }

                // добавить статус обработки
                if (full_elem.is_rex_item == false)
                {
                    // This is used only for non-rex items. A zero proc_status on a non-P5 element
                    // prints the "no receipts found" marker, and every other case takes its long
                    // text from CEDocProcStatus.
                    if (full_elem.proc_status == 0 && full_elem.is_p5 == false)
                    {
                        txt_str += " <КВИТАНЦИИ, СВЯЗАННЫЕ С ЭТИМ ДОКУМЕНТОМ НЕ НАЙДЕНЫ>";
                    }
                    else
                    {
                        txt_str += CEDocProcStatus.get_str_long_val(full_elem.proc_status, "");
                    }
                }
                txt_str += "\r\n";

                // квитанции иес1 иес2
                if (qvits != null)
                {
                    // Each receipt gets one indented line. A receipt whose type is neither IES1
                    // nor IES2 gets no label, but its short_string is still printed with the
                    // closing brackets.
                    for (int i = 0; i < qvits.Length; i++)
                    {
                        if (qvits[i].doc_int_type == EDocType.DOC_TYPE_KLICO_IES1)
                        {
                            txt_str += "    ИЭС1 << ";
                        }
                        if (qvits[i].doc_int_type == EDocType.DOC_TYPE_KLICO_IES2)
                        {
                            txt_str += "    ИЭС2 << ";
                        }

                        txt_str += qvits[i].short_string;
                        txt_str += " >>";
                        txt_str += "\r\n";
                    }
                }
                // квитанция T-КВИТ
                if (tk_kvit_info != null)
                {
                    txt_str += "    Тквит << " + tk_kvit_info.short_string + ">>\r\n";
                }
            }

            // время получения ГУ ЦРБ
            if ((full_elem.rex_t2 != DateTime.MinValue) && full_elem.doc_io_type == EDocIOType.DOC_IN)
            {
                // Shown only for incoming elements with a set rex_t2. ToLocalTime treats a value
                // of Unspecified kind as UTC when converting.
                txt_str += ("\r\nВремя приёма ТК системой ГУ ЦБ:" + full_elem.rex_t2.ToLocalTime().ToString());
            }
            this.prop_formatted_text = txt_str;
        }
    }

    // структура с информацией о квитанции на исходящий отчет
    public class RQvitStruct
    {
        /// <summary>
        /// MinValue, -1 and empty strings act as "unset" defaults until the receipt is filled in.
        /// </summary>
        public DateTime dt_create = DateTime.MinValue;
        public DateTime rex_t1 = DateTime.MinValue;
        public int file_id = -1;
        public int parent_id = -1; // пустой для файлов верхнего уровня дерева (T-квит)
        public string short_string = "";
        public string long_string = "";
        public long f_oid = -1;
        public string short_f_name;
        public EDocType doc_int_type;

        public RQvitStruct()
        {
        }
        /// <summary>
        /// Copies all nine fields one by one. The strings are immutable, so the copy shares no
        /// mutable state with the source.
        /// </summary>
        public RQvitStruct(RQvitStruct other)
        {
            dt_create = other.dt_create;
            rex_t1 = other.rex_t1;
            file_id = other.file_id;
            parent_id = other.parent_id;
            short_string = other.short_string;
            long_string = other.long_string;
            f_oid = other.f_oid;
            short_f_name = other.short_f_name;
            doc_int_type = other.doc_int_type;
        }
    }

}
