/*
 * Loads an outgoing-message envelope (an XML file) and turns it into a message object that refers
 * to the form, attachment and signature files listed beside it. The constructor reads the root
 * element's children, builds full paths against the envelope's own folder, and parses the form
 * file when it exists. Most getters forward to that parsed form and return an empty or default
 * value when the form could not be loaded. State, integrity text and the file lists all come from
 * the same path fields. An integrity check fills last_int_check_err_msg, which overrides the
 * status shown to the user.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Xml;
using ixvobex;

namespace epvv_workflow
{
    public class RCEpvvSaddOutMsg
    {
        /// <summary>
        /// Tag name of the root element searched for inside the envelope XML.
        /// </summary>
        public const string xml_class_name = "RCEpvvSaddOutMsg";

        /// <summary>
        /// Defaults to the moment of construction and is replaced only when the envelope has a
        /// cr_date element.
        /// </summary>
        protected DateTime cr_date = DateTime.Now;
        protected string uniq_rc_guid = "";
        protected string correlation_guid = "";

        //Ответ на запрос \ Инициативное сообщение

        protected RCEpvvSaddOutForm form_file;

        /// <summary>
        /// Full paths of attachments in envelope order; get_msg_state compares this count with the
        /// signature list count.
        /// </summary>
        protected List<string> full_file_names = new List<string>();
        protected List<string> full_file_sig_names = new List<string>();
        /// <summary>
        /// Empty means the envelope names no form signature; several methods test for "" rather
        /// than null.
        /// </summary>
        protected string form_file_sig_path = "";

        protected string envelope_file_full_path = "";

        /// <summary>
        /// Empty means the last check passed; filled by the constructor when the form is missing
        /// and checks are off, or by check_integraty.
        /// </summary>
        protected string last_int_check_err_msg = "";

        /// <summary>
        /// Becomes true only when the envelope contains a sending_node_name element;
        /// set_sending_node_name does not change it.
        /// </summary>
        protected bool is_sended = false;

        protected string sending_node_name = "";

        

        /// <summary>
        /// Throws when the envelope is missing, when it does not name itself, or, with
        /// check_files_location, when the form file is missing; otherwise it records the problem
        /// and continues.
        /// </summary>
        public RCEpvvSaddOutMsg(string env_file_full_path, bool check_files_location = true)
        {
            if (!System.IO.File.Exists(env_file_full_path)) throw new System.Exception("Файл по адресу " + env_file_full_path + "\r\nне найден!");

            XmlDocument doc1 = new XmlDocument();
            doc1.Load(env_file_full_path);

            // The first element with this tag anywhere in the document; the indexer yields null
            // when there is none, so the early return leaves every field at its default.
            XmlNode doc1_root = doc1.GetElementsByTagName(xml_class_name)[0];

            if (doc1_root == null) return;

            XmlElement cur_el = null;

            string st_form_path_tmp_sh = "";

            string envelope_short_f = "";


            // Every short name in the envelope is resolved against this folder, so message files
            // must sit next to the envelope.
            string base_path = System.IO.Path.GetDirectoryName(env_file_full_path);
            if (string.IsNullOrEmpty(base_path)) throw new System.Exception("Не распознана базовая папка хранения файлов сообщения!");

            

            // Scalar elements that repeat keep their last value, while repeated
            // doc_file_name_short and doc_sig_file_name_short elements append one path each.
            for (int i_n = 0; i_n < doc1_root.ChildNodes.Count; i_n++)
            {
                cur_el = (XmlElement)doc1_root.ChildNodes[i_n];

                if (cur_el.Name == "cr_date")
                    cr_date = xml_utils.read_date_time_type1(cur_el.InnerText.Trim());

                if (cur_el.Name == "sending_node_name")
                {
                    sending_node_name = cur_el.InnerText.Trim();
                    is_sended = true;
                }

                if (cur_el.Name == "uniq_rc_guid") 
                    uniq_rc_guid = cur_el.InnerText.Trim();

                if (cur_el.Name == "correlation_guid")
                    correlation_guid = cur_el.InnerText.Trim();

                if (cur_el.Name == "form_xml_short_f_name")
                    st_form_path_tmp_sh = System.IO.Path.Combine(base_path, cur_el.InnerText.Trim());

                if (cur_el.Name == "envelope_short_f_name")
                {
                    envelope_file_full_path = System.IO.Path.Combine(base_path, cur_el.InnerText.Trim());
                    envelope_short_f = cur_el.InnerText.Trim();
                }

                if (cur_el.Name == "form_sig_file_name_short") form_file_sig_path = System.IO.Path.Combine(base_path, cur_el.InnerText.Trim());
                if (cur_el.Name == "doc_file_name_short") full_file_names.Add(System.IO.Path.Combine(base_path, cur_el.InnerText.Trim()));
                if (cur_el.Name == "doc_sig_file_name_short") full_file_sig_names.Add(System.IO.Path.Combine(base_path, cur_el.InnerText.Trim()));
                    
               
            }

            // The envelope must list its own file name, compared case-sensitively; loading
            // "a.rc.env" that names "b.rc.env", or names nothing (""), throws.
            if (envelope_short_f != System.IO.Path.GetFileName(env_file_full_path)) throw new System.Exception("Ошибка загрузки файла конверта!");

            // With no form_xml_short_f_name element the path stays "", File.Exists returns false
            // and the same missing-file branch runs.
            if (!System.IO.File.Exists(st_form_path_tmp_sh))
            {
                if (check_files_location) throw new System.Exception("Не найден связанный с сообщением файл - " + System.IO.Path.GetFileName(st_form_path_tmp_sh));
                else last_int_check_err_msg = "Не найден связанный с сообщением файл - " + System.IO.Path.GetFileName(st_form_path_tmp_sh);


            }
            else form_file = new RCEpvvSaddOutForm(st_form_path_tmp_sh);

            // Runs only in strict mode; in lenient mode the form-missing message above survives,
            // because check_integraty would reset it.
            if (check_files_location) check_integraty();
        }



        /// <summary>
        /// Picks from a directory listing the files that belong to one envelope, matching by file
        /// name without regard to case. For example, "C:\in\A.PDF" is kept when the envelope lists
        /// "a.pdf". The lenient load keeps missing files from throwing. Output keeps the order of
        /// all_dir_files. Any exception is swallowed, so a broken envelope yields an empty list.
        /// </summary>
        public static List<string> load_envelope_files_and_check_from_list(string env_full_path, List<string> all_dir_files)
        {
            List<string> res = new List<string>();

            try
            {
                RCEpvvSaddOutMsg tmp = new RCEpvvSaddOutMsg(env_full_path, false);
                List<string> msg_file_names = tmp.get_all_msg_files_short_f_names();

                for (int n_df = 0; n_df < all_dir_files.Count; n_df++)
                {
                    for (int n_tmp = 0; n_tmp < msg_file_names.Count; n_tmp++)
                    {
                        if (Path.GetFileName(all_dir_files[n_df]).ToLower() == msg_file_names[n_tmp].ToLower())
                        {
                            res.Add(all_dir_files[n_df]);
                            break;
                        }
                    }
                }


            }
            catch (Exception) { }


            return res;
        }

        /// <summary>
        /// With no form both parts are "", which gives "№  от ".
        /// </summary>
        public string get_recommended_subject()
        {
            return "№ " + get_out_reg_num() + " от " + get_out_reg_dt_str();
        }


        public string get_recommended_task_name()
        {
            return "Zadacha_2-1";
        }

        /// <summary>
        /// Checks attachments, then their signatures, then the form signature, and stops at the
        /// first missing file. The form file itself is not rechecked here. Clearing the message
        /// first lets a passing check erase an earlier error.
        /// </summary>
        public void check_integraty()
        {
            last_int_check_err_msg = "";

            try
            {
                for (int i = 0; i < full_file_names.Count; i++)
                {
                    if (!System.IO.File.Exists(full_file_names[i]))
                    {
                        last_int_check_err_msg = "В папке сообщения не найден файл вложения " + System.IO.Path.GetFileName(full_file_names[i]);
                        return;
                    }
                }

                for (int i_s = 0; i_s < full_file_sig_names.Count; i_s++)
                {
                    if (!System.IO.File.Exists(full_file_sig_names[i_s]))
                    {
                        last_int_check_err_msg = "В папке сообщения не найден файл подписи вложения " + System.IO.Path.GetFileName(full_file_sig_names[i_s]);
                        return;
                    }
                }

                if (form_file_sig_path != "")
                {
                    if (!System.IO.File.Exists(form_file_sig_path))
                    {
                        last_int_check_err_msg = "В папке сообщения не найден файл подписи " + System.IO.Path.GetFileName(form_file_sig_path);
                        return;
                    }
                }

            }
            catch (System.Exception ex)
            {
                // Exceptions from the file checks become the integrity message instead of
                // propagating.
                last_int_check_err_msg = "Системная ошибка: " + ex.Message;
            }
        }

        /// <summary>
        /// Order is attachments, attachment signatures, form, form signature; the envelope is not
        /// included, unlike get_all_msg_files_short_f_names.
        /// </summary>
        public List<string> get_full_file_names_to_send()
        {
            List<string> res = new List<string>();

            for (int i = 0; i < full_file_names.Count; i++)
                res.Add(full_file_names[i]);

            for (int i_s = 0; i_s < full_file_sig_names.Count; i_s++)
                res.Add(full_file_sig_names[i_s]);

            if (form_file != null) res.Add(form_file.get_file_full_path);
            
            if (form_file_sig_path != "") res.Add(form_file_sig_path);

            return res;
        }

        /// <summary>
        /// Sent wins over everything. Signed needs at least one attachment, one signature per
        /// attachment and a form signature. For example, two attachments with two signatures and a
        /// form signature give SIGNED, while zero attachments give FORMED even when the form is
        /// signed.
        /// </summary>
        public EnSaddOutMsgState get_msg_state()
        {
            if (is_sended) return EnSaddOutMsgState.SADD_MSG_STATE_SENDED;

            if (full_file_names.Count > 0)
                if (full_file_names.Count == full_file_sig_names.Count)
                    if (form_file_sig_path != "")
                        return EnSaddOutMsgState.SADD_MSG_STATE_SIGNED;

            return EnSaddOutMsgState.SADD_MSG_STATE_FORMED;
        }

        public string get_out_reg_num()
        {
            if (form_file == null) return "";
            return form_file.get_out_doc_number;
        }


        public DateTime get_out_reg_dt()
        {
            // DateTime.MinValue marks "no form" for callers.
            if (form_file == null) return DateTime.MinValue;
            return form_file.get_out_doc_date;
        }

        public string get_in_reg_num()
        {
            if (form_file == null) return "";
            return form_file.get_reported_reg_num;
        }


        public DateTime get_in_reg_dt()
        {
            if (form_file == null) return DateTime.MinValue;
            return form_file.get_reported_doc_date;
        }

        public void set_sending_node_name(string _st)
        {
            sending_node_name = _st;
        }

        public string get_out_reg_dt_str()
        {
            // Returns "" rather than formatting DateTime.MinValue when no form was loaded.
            if (form_file == null) return "";
            return get_out_reg_dt().ToString("dd.MM.yyyy");
        }

        /// <summary>
        /// Request messages get a fixed label; responses are labelled from their response type
        /// through the workflow helper, which gives "" for other types.
        /// </summary>
        public string get_disp_st_type()
        {
            if (form_file == null) return "";

            if (form_file.get_base_msg_type == EnSaddOutMsgBaseType.SADD_MSG_BASE_TYPE_REQUEST)
                return "Инициативное письмо в Банк России";
            
            if (form_file.get_base_msg_type == EnSaddOutMsgBaseType.SADD_MSG_BASE_TYPE_RESPONSE)
                return RCEpvvSaddWorkflow.EnSaddOutFormMsgResponseDocTypeToStr(form_file.get_response_type);

            return "";
        }


        public string get_writer_name()
        {
            if (form_file == null) return "";
            return form_file.get_writer_name;
        }

        public string get_writer_phone()
        {
            if (form_file == null) return "";
            return form_file.get_writer_phone;
        }

        public string get_writer_post()
        {
            if (form_file == null) return "";
            return form_file.get_writer_post;
        }

        public string get_unic_rc_guid()
        {
            return uniq_rc_guid;
        }

        public string get_official_name()
        {
            if (form_file == null) return "";
            return form_file.get_official_name;
        }

        public string get_official_post()
        {
            if (form_file == null) return "";
            return form_file.get_official_post;
        }

        public bool get_official_replace()
        {
            if (form_file == null) return false;
            return form_file.get_official_replace;
        }


        /// <summary>
        /// A non-empty integrity message replaces the state text; extended_info chooses between the
        /// detailed and the short warning.
        /// </summary>
        public string get_display_text_status(bool extended_info = false)
        {

            string res = RCEpvvSaddWorkflow.EnSaddOutMsgStateToStr(get_msg_state());
            if (last_int_check_err_msg != "")
            {
                if (extended_info) return "Нарушена целостность - " + last_int_check_err_msg;
                else return "Ошибка, нарушена целостность!";
            }

            return res;
        }

        public string get_doc_text()
        {
            if (form_file == null) return "";
            return form_file.get_msg_text;
        }

        /// <summary>
        /// Short names of every file of the message, the envelope included, in the same order as
        /// get_full_file_names_to_send with the envelope last.
        /// </summary>
        public List<string> get_all_msg_files_short_f_names()
        {
            List<string> res = new List<string>();

            for (int i = 0; i < full_file_names.Count; i++) res.Add(System.IO.Path.GetFileName(full_file_names[i]));
            for (int i_s = 0; i_s < full_file_sig_names.Count; i_s++) res.Add(System.IO.Path.GetFileName(full_file_sig_names[i_s]));

            if (form_file != null) res.Add(System.IO.Path.GetFileName(form_file.get_file_full_path));
            if (form_file_sig_path != "") res.Add(System.IO.Path.GetFileName(form_file_sig_path));

            if (envelope_file_full_path != "") res.Add(System.IO.Path.GetFileName(envelope_file_full_path));

            return res;
        }

        /// <summary>
        /// Removes this message's files from the caller's list in place, comparing file names
        /// without regard to case. For each own file only the first match is removed, so duplicates
        /// remain. The break is needed because RemoveAt shifts the later indexes.
        /// </summary>
        public void exclude_own_files_from_list(List<string> files_list)
        {
            for (int i = 0; i < full_file_names.Count; i++)
                for (int n_df = 0; n_df < files_list.Count; n_df++)
                {

                    if (Path.GetFileName(full_file_names[i]).ToLower() == Path.GetFileName(files_list[n_df]).ToLower())
                    {
                        files_list.RemoveAt(n_df);
                        break;
                    }
                }

            for (int i_s = 0; i_s < full_file_sig_names.Count; i_s++)
            {

                for (int n_df = 0; n_df < files_list.Count; n_df++)
                {

                    if (Path.GetFileName(full_file_sig_names[i_s]).ToLower() == Path.GetFileName(files_list[n_df]).ToLower())
                    {
                        files_list.RemoveAt(n_df);
                        break;
                    }
                }

            }

            if (form_file != null)
            {

                for (int n_df = 0; n_df < files_list.Count; n_df++)
                {

                    if (Path.GetFileName(form_file.get_file_full_path).ToLower() == Path.GetFileName(files_list[n_df]).ToLower())
                    {
                        files_list.RemoveAt(n_df);
                        break;
                    }
                }

            }
            if (form_file_sig_path != "")
            {

                for (int n_df = 0; n_df < files_list.Count; n_df++)
                {

                    if (Path.GetFileName(form_file_sig_path).ToLower() == Path.GetFileName(files_list[n_df]).ToLower())
                    {
                        files_list.RemoveAt(n_df);
                        break;
                    }
                }

            }

            if (envelope_file_full_path != "")
            {

                for (int n_df = 0; n_df < files_list.Count; n_df++)
                {

                    if (Path.GetFileName(envelope_file_full_path).ToLower() == Path.GetFileName(files_list[n_df]).ToLower())
                    {
                        files_list.RemoveAt(n_df);
                        break;
                    }
                }

            }
        }

        public string get_addr_subj1()
        {
            if (form_file == null) return "";
            return form_file.get_addr_subj1;
        }



        public string get_addr_subj2()
        {
            if (form_file == null) return "";
            return form_file.get_addr_subj2;
        }

        public string get_addr_subj3()
        {
            if (form_file == null) return "";
            return form_file.get_addr_subj3;
        }

        public string get_rubric_name()
        {
            if (form_file == null) return "";
            return form_file.get_rubric_name;
        }


        public EnSaddOutFormMsgResponseDocType get_response_doc_type()
        {
            if (form_file == null) return EnSaddOutFormMsgResponseDocType.SADD_FORM_RESP_DOC_TYPE_ANS_NULL;
            return form_file.get_response_type;
        }


        public EnSaddOutMsgBaseType get_msg_type()
        {
            // Without a loaded form the message is reported as a response.
            if (form_file == null) return EnSaddOutMsgBaseType.SADD_MSG_BASE_TYPE_RESPONSE;
            return form_file.get_base_msg_type;
        }

        public string get_correlation_guid { get { return correlation_guid; } }
        public string get_sending_node_name { get { return sending_node_name; } }

        public bool get_dsp_status()
        {
            if (form_file == null) return false;

            return form_file.get_doc_flag_dsp;
        }


        public string get_full_env_file_path()
        {
            return envelope_file_full_path;
        }

        /// <summary>
        /// Returns a copy, so callers cannot change the message's own list.
        /// </summary>
        public List<string> get_doc_files_full_names()
        {
            List<string> res = new List<string>();

            for (int n_df = 0; n_df < full_file_names.Count; n_df++)
            {
                res.Add(full_file_names[n_df]);
            }

            return res;
        }

        /// <summary>
        /// Empty string when the last check found nothing.
        /// </summary>
        public string get_last_integraty_check()
        {
            return last_int_check_err_msg;
        }


    }
}
