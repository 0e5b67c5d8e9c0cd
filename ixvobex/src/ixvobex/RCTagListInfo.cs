/*
 * Holds document and archive counts plus two display switches, and get_msg_sbar_text turns them
 * into one status-bar line. Every constructor that takes counts clears is_empty; only the default
 * constructor leaves it true, and get_is_empty reports it.
 */
using System;
using System.Windows.Forms;

namespace ixvobex
{
    // подсчет общей статистики докуменов отображенных на экране (прим. в статус баре, панелях таб.докментов и т.п.)
	public class RCTagListInfo
	{
        public static String EmptyText = "--";              // признак не рассчитанной статистики

        // true - ничего не считалось (список пуст)
        protected bool is_empty;

        /// <summary>
        /// Counts of primary and of service documents; the status text shows their sum as the
        /// number of files.
        /// </summary>
        protected int doc_cnt_prim;
        protected int doc_cnt_sec;
        /// <summary>
        /// Number of transport archives shown in the status text.
        /// </summary>
        protected int arch_cnt;

        // отображать ли строчку детализации по видам файлов ЭС в сообщении статистики
        protected bool show_detail_file_info;

        // отображать ли информацию о количестве трансп.архивов МП в сообщении статистики
        protected bool show_archive_info;

        public RCTagListInfo() { is_empty = true; }

        public RCTagListInfo(RCTagListInfo other)
        {
            is_empty = other.is_empty;
            doc_cnt_prim = other.doc_cnt_prim;
            doc_cnt_sec = other.doc_cnt_sec;
            arch_cnt = other.arch_cnt;
            show_detail_file_info = other.show_detail_file_info;
            show_archive_info = other.show_archive_info;
        }

        public RCTagListInfo(int _primary_doc_count, int _secondary_doc_count, int _arch_count, bool _show_detail_msg_info, bool _show_archive_info)
        {
            is_empty = false;
            doc_cnt_prim = _primary_doc_count;
            doc_cnt_sec = _secondary_doc_count;
            arch_cnt = _arch_count;
            show_detail_file_info = _show_detail_msg_info;
            show_archive_info = _show_archive_info;
        }

        // конструктор инициализирующий только счетчик архивов
        public RCTagListInfo(int _arch_count)
        {
            is_empty = false;
            doc_cnt_prim = 0;
            doc_cnt_sec = 0;
            arch_cnt = _arch_count;
            show_detail_file_info = true;
            show_archive_info = true;
        }

        public string get_msg_sbar_text()
        {
            string rc = " ОТОБРАЖЕНО: ";

            // The cases run in order. All counts zero gives the zero-items text, and no documents
            // but archives gives only the archive count. Otherwise the line holds the file count,
            // with the primary/service split when show_detail_file_info is set, then the archive
            // count when show_archive_info is set. Example: 5 primary, 2 service, 3 archives with
            // both switches on gives files 7 (documents 5, service 2), archives 3. is_empty is not
            // consulted, so a default instance yields the zero-items text.
            if ((doc_cnt_prim+doc_cnt_sec+arch_cnt)==0)
            {
                rc += "0 элементов";
                return rc;
            }

            if ((doc_cnt_prim + doc_cnt_sec) == 0 && arch_cnt >= 0)
            {
                rc += "транспортных архивов - ";
                rc += arch_cnt.ToString();
                return rc;
            }

            if (show_detail_file_info)
            {
                rc += "файлов ЭС - ";
                rc += (doc_cnt_prim + doc_cnt_sec).ToString();

                rc += " (документов - ";
                rc += doc_cnt_prim.ToString();
                rc += ", служебных - ";
                rc += doc_cnt_sec.ToString();
                rc += ")";
            }
            else
            {
                rc += "файлов ЭС - ";
                rc += (doc_cnt_prim + doc_cnt_sec).ToString();
            }

            if (show_archive_info)
            {
                rc += ",  транспортных архивов - ";
                rc += arch_cnt.ToString();
            }
            return rc;
        }

        public bool get_is_empty { get { return is_empty; } }
	}
}
