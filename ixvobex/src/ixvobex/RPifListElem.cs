/*
 * Represents one row of a list of PIF files, either read from a Npgsql result row or copied from
 * another row. The reader constructor turns database columns into display strings, picks a status
 * text by priority and loads an optional PIF tag. create_lv_item puts those strings into a
 * full-width array at the positions of the enabled columns, which it looks up by fixed
 * display-name keys in the column configuration. Rows that have no file GUID are drawn in gray.
 */
using Npgsql;

using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Drawing;
using System.Collections;

namespace ixvobex
{
    /// <summary>
    /// var for fast get item for m_sent_pif_list
    /// </summary>
    public class RPifListElem : RMessageListElemBase
    {
        protected static Font bold_font;

        // прочитан ли файл... 
        public int size_source;
        public int size_dest;
        public bool is_readed;
        public bool is_blocked;
        public string str_dt_create = "";
        public string str_otch_date = "";

        // код вида пиф
        public string str_code_pif = "";
        public RCPifTag pif_tag;

        // имя исходного файла с путем...
        public string source_fname_short = "";      
        // имя результирующего файла с путем...
        public string dest_fname_short = "";

        // глобальный номер файла - получается из журнала
        public string st_guid = "";
        // состояние - "прошел и т.д...."
        public string st_col_status = "";
        // полный путь загружаемого файла
        public string dest_full_path = "";

        // регистр. номер - присвоенный ФНС
        public string st_regn = "";
        // время последнего статуса ФНС в формате строки
        public string st_time_last_status = "";


        public override bool get_is_space_element()
        {
            return false;
        }
        protected override ListViewItem create_lv_item(SortedList columns)
        {
            RCColumn column;
            ListViewItem item = null;
            // на сколько элементов отличается список колонок от полного (столько будет дальше добавлено пустых элементов)
            string[] s1 = new string[RCMFilterBase.get_max_col_number()];
            for (int i = 0; i < RCMFilterBase.get_max_col_number(); i++) { s1[i] = ""; }
            string sct = "";
            // дата создания - берется из поля date_insert из регистрации файла
            column = (columns["дата загрузки файла"] as RCColumn);
            sct = "";
            if (column.is_on)
            {
                sct = str_dt_create;
                s1[column.col_pos] = sct;
            }
            // отчетная дата
            column = (columns["дата отч."] as RCColumn);
            sct = "";
            if (column.is_on)
            {
                sct = str_otch_date;
                s1[column.col_pos] = sct;
            }
            // имя исходного файла...
            column = (columns["имя файла"] as RCColumn);
            sct = "";
            if (column.is_on)
            {
                sct = source_fname_short;
                s1[column.col_pos] = sct;
            }
            // код вида по тэгу ПИФ
            column = (columns["ПИФ"] as RCColumn);
            sct = "";
            if (column.is_on)
            {
                sct = str_code_pif;
                // With code "X1" and tag alias "abc", the cell reads X1 "abc" with a trailing
                // space. Without a tag it is just X1.
                if (pif_tag != null)
                {
                    sct += " \"";
                    sct += pif_tag.get_alias();
                    sct += "\" ";
                }
                s1[column.col_pos] = sct;
            }

            // имя файла для передачи...
            column = (columns["имя файла (отпр.)"] as RCColumn);
            sct = "";
            if (column.is_on)
            {
                sct = dest_fname_short;
                s1[column.col_pos] = sct;
            }
            // размер исходного и "зашифрованного"
            column = (columns["размер исх./зашифр."] as RCColumn);
            sct = "";
            if (column.is_on)
            {
                // With source size 1024 and destination size 768, the cell reads "1024 / 768".
                sct = this.size_source.ToString() + " / ";
                sct += this.size_dest.ToString();
                s1[column.col_pos] = sct;
            }
            // статус
            column = (columns["статус"] as RCColumn);
            sct = "";
            if (column.is_on)
            {
                s1[column.col_pos] = this.st_col_status;
            }
            // дата последнего изменения статуса
            column = (columns["врем. изм. статуса"] as RCColumn);
            sct = "";
            if (column.is_on)
            {
                s1[column.col_pos] = this.st_time_last_status;
            }
            // регистрационный номер
            column = (columns["рег. номер"] as RCColumn);
            sct = "";
            if (column.is_on)
            {
                s1[column.col_pos] = this.st_regn;
            }

            // нужен ли иконка по умолчанию...
            int image = 0;
            if (image != -1)
                item = new ListViewItem(s1, image);
            else
                item = new ListViewItem(s1);
            return item;
        }

        protected override Color get_item_fore_color()
        {
            // An empty st_guid, meaning file_guid was NULL when the row was read, gives gray text.
            // Otherwise the ListView default colour is kept.
            if (st_guid == "")
                return Color.Gray;
            else
                return Color.Empty;
        }
        /// <summary>
        /// The base constructor already copies the id and filter state, and the cached ListViewItem
        /// is not carried over. A new RCPifTag is built from the source tag, so the two rows do not
        /// hold the same tag object.
        /// </summary>
        public RPifListElem(RPifListElem other) : base(other)
        {
            id = other.id;
            str_dt_create = other.str_dt_create;
            str_otch_date = other.str_otch_date;
            str_code_pif = other.str_code_pif;
            source_fname_short = other.source_fname_short;
            dest_fname_short = other.dest_fname_short;
            dest_full_path = other.dest_full_path;
            size_dest = other.size_dest;
            size_source = other.size_source;
            if (other.pif_tag!=null)
            {
                pif_tag = new RCPifTag(other.pif_tag);
            }
            st_guid = other.st_guid;
            st_time_last_status = other.st_time_last_status;
            st_col_status = other.st_col_status;
            st_regn = other.st_regn;
        }
        /// <summary>
        /// Columns read with direct casts (pif_file_id, date_cr, otch_date, the sizes and both
        /// flags) must be non-NULL and of the cast type, or an InvalidCastException is thrown.
        /// Columns checked against DBNull first are optional.
        /// </summary>
        public RPifListElem(NpgsqlDataReader reader)
        {
            // номер записи в базе данных
            this.id = (int)reader["pif_file_id"];
            DateTime dt = (DateTime)reader["date_cr"];
            DateTime dtotch = (DateTime)reader["otch_date"];
            this.str_code_pif = reader["pif_code"] as String;
            // Both dates are formatted with the current culture: date_cr with its time, otch_date
            // as a short date only.
            this.str_dt_create = dt.ToString();
            this.str_otch_date = dtotch.ToShortDateString();
            this.source_fname_short = reader["source_fname"] as String;
            this.dest_fname_short = reader["dest_fname"] as String;
            this.size_dest = (int)reader["size_dest"];
            this.size_source = (int)reader["size_source"];
            // загрузка тэга
            {
                // The tag is built from the whole reader row only when xml_val is non-NULL.
                // Otherwise pif_tag stays null and the PIF column shows the code alone.
                if ((reader["xml_val"] != DBNull.Value))
                {
                    string s = (reader["xml_val"] as String);
                    pif_tag = new RCPifTag(reader);
                }
            }

            // глобальный номер файла в команде загрузки проверяется
            if (reader["file_guid"] != DBNull.Value) this.st_guid = reader["file_guid"] as String;

            string sst= "";
            string lst = "";
            // состояние - "пройдена/не пройдена проверка"
            if (reader["status_txt_short"] != DBNull.Value) sst = reader["status_txt_short"] as String;
            if (reader["status_txt_long"] != DBNull.Value) lst = reader["status_txt_long"] as String;
            // The status is chosen by priority: long text, then short text, then "sent to portal"
            // if a GUID exists, else it stays empty. For example, an empty long text and a short
            // text of "OK" give "OK".
            if (lst != "")
                this.st_col_status = lst;
            else if (sst != "")
                this.st_col_status = sst;
            else if (this.st_guid != "")
                this.st_col_status = "Отправлено на портал";
            
            DateTime lastday = DateTime.MinValue;
            // The last-status time is filled only when the column is non-NULL. Otherwise
            // st_time_last_status stays empty.
            if (reader["date_last_status"] != DBNull.Value)
            {
                lastday = (DateTime)reader["date_last_status"];
                this.st_time_last_status = lastday.ToString();
            }
            if (reader["regn"] != DBNull.Value) this.st_regn = reader["regn"] as String;

            // полный путь загруженного файла
            if (reader["dest_full_path"] != DBNull.Value) this.dest_full_path = reader["dest_full_path"] as String;

            // состояние блокировки файла
            this.is_blocked = (bool)reader["flag_blocked"];

            // прочитан ли файл... 
            this.is_readed = (bool)reader["flag_readed"];
        }
    }

}
