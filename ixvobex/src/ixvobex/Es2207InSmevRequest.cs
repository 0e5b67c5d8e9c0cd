using System;
using System.IO;

namespace ixvobex
{
    // здесь будет вроде класса обертки, вычитанное сообщение из шмоолы (это не BO этого класса)
    public class Es2207InSmevRequest
    {
        public string smev_dt_time_stamp_st = "";
        public DateTime smev_dt_time_stamp = DateTime.MinValue;
        public string smev_msg_id = "";
        public string smev_request_client_id = "";
        public string short_f_name = "";
        public string original_in_cba_xml_f_path = "";
        public string cached_in_cba_xml_f_path = "";
        protected string st_parse_error = "";

        //----------------------------------------------------------------------------------------
        // основной конструктор 
        public Es2207InSmevRequest(string cba_full_f_path, string _smev_msg_id, string _request_client_id, string _send_dt_st)
        {
            // полный путь к оригинальному запросу
            original_in_cba_xml_f_path = cba_full_f_path;
            // короткий идентификатор для удобства
            short_f_name = Path.GetFileName(cba_full_f_path);

            // основные параметры запроса
            smev_msg_id = _smev_msg_id;
            smev_request_client_id = _request_client_id;

            // An empty send time leaves the stamp at DateTime.MinValue, which stands for no time
            // given.
            if (_send_dt_st != "")
                smev_dt_time_stamp = xml_utils.read_date_time_xml_smev(_send_dt_st);
            smev_dt_time_stamp_st = _send_dt_st;
        }

        // проверка есть-ли дело в вбазе
        public bool check_es_in_db(PsDb db)
        {
            // Only rows with io_type 1 count, and the client id is inserted through
            // sql_utils.StrVal.
            string query_st = "SELECT COUNT(*) FROM s_sfr_2207 WHERE smev_client_id= " + sql_utils.StrVal(this.smev_request_client_id)
            + " AND io_type = " + 1.ToString();
            // Any count above zero means the request is already in the database.
            if (db.do_scalar_query(query_st, true, true) > 0)
                return true;
            return false;
        }

        // копирует сообщение из временного каталога в каталог кеша
        public void copy_to_cache_dir(string cache_dir)
        {
            // кеширование, как отдельный этап обработки
            cached_in_cba_xml_f_path = Path.Combine(cache_dir, short_f_name);
            // File.Copy without overwrite throws if a file with the same name is already in the
            // cache folder.
            File.Copy(original_in_cba_xml_f_path, cached_in_cba_xml_f_path);
        }
    }
}
