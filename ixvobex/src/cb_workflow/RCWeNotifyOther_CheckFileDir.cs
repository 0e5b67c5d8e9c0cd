/*
 * Defines a watch-event type that polls a folder for a file matching a path mask. On each inspect,
 * the first matching file is moved to dest_file_dir, or deleted when that field is empty, and an
 * info event is logged. An email is then sent whose body is user_body_text, with its <...>
 * placeholders filled in by check_refine_dt_masks and adjust_mask from the current time and the
 * found file name. Failed sends are handed to RCSendMail's global queue. get_xml_val and
 * unpack_from_xml persist the mask, the destination, the body template and the recipient
 * overrides.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml;
using System.IO;
using System.Net.Mail;
using System.Net;
using ixvobex;

namespace cb_workflow
{
    public class RCWeNotifyOther_CheckFileDir: RCWeNotify
    {
       
        /// <summary>
        /// Holds a full path plus a file mask, which inspect splits into a folder and a pattern
        /// with file_utils.split_long_mask_for_short.
        /// </summary>
        public String search_file_path_mask = "";
        /// <summary>
        /// An empty value means a found file is deleted instead of moved.
        /// </summary>
        public String dest_file_dir = "";
        /// <summary>
        /// The body template, which may contain &lt;...&gt; placeholders that are expanded at send
        /// time.
        /// </summary>
        public String user_body_text = "";
        
 
        public RCWeNotifyOther_CheckFileDir (String _name,int _id): base (EnWeType.EN_WE_TYPE_OTHER_CHECK_FILE_IN_DIR,_id,_name)
        {
        }
           
        public RCWeNotifyOther_CheckFileDir (Npgsql.NpgsqlDataReader dr): base (dr)
        {           
        }
        public RCWeNotifyOther_CheckFileDir(RCWeNotifyOther_CheckFileDir _other): base( _other)
        {
            this.dest_file_dir = _other.dest_file_dir;
            this.search_file_path_mask = _other.search_file_path_mask;
            this.user_body_text = _other.user_body_text;
        }


        public override int get_tab_panel_index()
        {
            return 7;
        }
        /// <summary>
        /// This type is available under any configuration.
        /// </summary>
        protected override bool check_ability(PsDb db_conn)
        {
            return true;                     
        }
        /// <summary>
        /// замена  маски вида HH=><HH>, результат, например 12
        /// </summary>
        protected String adjust_mask(String st, int start_i, int end_i,String found_full_f_path)
        {
            // Expands the text between the brackets at start_i and end_i, with the brackets
            // themselves excluded, and an empty placeholder "<>" yields an empty string. Date
            // tokens match case-sensitively, so "mm" means minutes and "MM" means month. "yyyy" is
            // replaced before "yy" so a four-digit year is not cut to two digits. Letters inside
            // literal words are replaced as well: at 09:05:30, "<HH-mm>" becomes "09-05", and
            // "<pass>" becomes "pa30".
            int len = end_i - start_i - 1;
            if (len == 0)
                return "";
            String val = st.Substring(start_i+1, len);
            
            // DateTime.Now is read once, so all tokens within one placeholder come from the same
            // instant. Each placeholder calls this method again.
            DateTime dt = DateTime.Now;
            String hh = dt.ToString("HH");
            String mi = dt.ToString("mm");
            String ss = dt.ToString("ss");
            String dd = dt.ToString("dd");
            String mm = dt.ToString("MM");
            String yy = dt.ToString("yy");
            String yyyy = dt.ToString("yyyy");

            

            val = val.Replace("HH", hh);
            val = val.Replace("mm", mi);
            val = val.Replace("ss", ss);

            val = val.Replace("dd", dd);
            val = val.Replace("MM", mm);
            val = val.Replace("yyyy", yyyy);
            val = val.Replace("yy", yy);
           
            // The file tokens are replaced after the date tokens, so a file name containing
            // "HH" or "dd" is kept as it is.
            if (val.Contains("RES_NAME") || val.Contains("RES_EXT"))
            {
                // For a found file named report.xml, this gives "report" and ".xml", because
                // GetExtension keeps the leading dot.
                String fname = Path.GetFileNameWithoutExtension(found_full_f_path);
                String ext = Path.GetExtension(found_full_f_path);
                
                val = val.Replace("RES_NAME", fname) ;
                val = val.Replace("RES_EXT", ext);
                
            }
            return val;
        }
        /// <summary>
        /// проверить, пока только время и дата, после < - старт и потом после > - конец "это все замена"
        /// </summary>
        protected String check_refine_dt_masks(String st,String found_full_f_path)
        {
            // Works in two passes. The first pass pairs each '>' with the nearest preceding open
            // '<', so in "a<b<HH>" only "<HH>" is a placeholder and the first '<' stays as text; a
            // '>' with no open '<' is also kept as text. The second pass copies st, substituting
            // adjust_mask's result for each whole bracketed span. For example, at 14:30, "Got
            // <RES_NAME> at <HH:mm>" with found file report.xml becomes "Got report at 14:30".
            List<int> s_ind_list = new List<int>();
            List<int> e_ind_list = new List<int>();

            int cur_s_ind = -1;
            for (int i = 0; i < st.Length; i++)
            {
                char ch = st[i];
                if (ch == '<')
                    cur_s_ind = i;
                else
                    if ((ch == '>') && cur_s_ind>-1)
                    {
                        s_ind_list.Add(cur_s_ind);
                        e_ind_list.Add(i);
                        cur_s_ind = -1;
                    }

            }
            // With no complete bracket pair, the template is returned unchanged.
            if (s_ind_list.Count == 0)
                return st;
            String new_st = "";
            for (int i = 0; i < st.Length; i++)
            {
                char ch = st[i];
                if ((s_ind_list.Count > 0) && (i == s_ind_list[0]))
                {
                    new_st += adjust_mask(st, s_ind_list[0], e_ind_list[0],found_full_f_path);
                    // Jumping i to the closing '>', followed by the loop's i++, resumes copying
                    // just after the placeholder. The pair lists are consumed front to back, in
                    // the same left-to-right order in which they were found.
                    i = e_ind_list[0];
                    s_ind_list.RemoveAt(0);
                    e_ind_list.RemoveAt(0);
                }
                else
                {
                    new_st += ch.ToString();
                }
            }
            return new_st;
        }
        /// <summary>
        /// Expands the template before noter_on is checked. to_addr and to_subj override the global
        /// recipient and the default subject. Returns true only if SmtpClient.Send finished;
        /// exceptions are caught, wrapped in RexBaseException and reported through a warning event.
        /// </summary>
        public bool try_send_notify_on_file_appearance(String found_file_path, RCSmtpNoterConfig smtpc)
        {
            bool b_sended = false;
            String to_send_text = check_refine_dt_masks( user_body_text,found_file_path);
            RCSendMail sm = null;
            if (smtpc.noter_on)
            {
                String addr_s = "";
                try
                {
                    MailMessage mail = new MailMessage();
                    SmtpClient SmtpServer = new SmtpClient();
                    SmtpServer.Port = smtpc.smtp_port;
                    SmtpServer.EnableSsl = smtpc.enable_ssl;
                    SmtpServer.Host = smtpc.smtp_host;
                    SmtpServer.Timeout = smtpc.time_out_ms;
                    SmtpServer.DeliveryMethod = SmtpDeliveryMethod.Network;
                    if (smtpc.user_name_login.Trim() != "")
                    {

                        SmtpServer.UseDefaultCredentials = false;
                        SmtpServer.Credentials = new NetworkCredential(smtpc.user_name_login, smtpc.user_name_pwd);
                    }
                    else
                        SmtpServer.UseDefaultCredentials = true;

                    addr_s = smtpc.user_to;
                    if (this.to_addr.Trim() != "")
                        addr_s = this.to_addr;

                    mail.From = new MailAddress(smtpc.user_from);
                    List<string> l;
                    base_utils.extract_to_list(addr_s, out l);
                    for (int i = 0; i < l.Count; i++)
                        mail.To.Add(new MailAddress(l[i]));
                    mail.Subject = "SVK_Client_notification";
                    if (to_subj.Trim() != "")
                        mail.Subject = this.to_subj;

                    String txt = to_send_text;
                    mail.Body = to_send_text;
                    mail.BodyEncoding = Encoding.UTF8;
                    mail.SubjectEncoding = Encoding.UTF8;

                    // The RCSendMail object is built before Send, so it exists to be passed to
                    // RCSendMail.add_global_queue when Send throws.
                    sm = new RCSendMail(to_send_text, mail.Subject, addr_s, "", this.name, smtpc);


                    SmtpServer.Send(mail);
                    b_sended = true;
                    SmtpServer.Dispose();

                    String ss = "На адрес(а) " + addr_s + " направлено уведомление \"" + this.name + "\"";
                    new REvent(ELogLevel.UA_LOG_INFO, ELogType.UA_LOGT_USER, ss, ss + " c текстом:\r\n" + txt).log();
                }
                catch (SystemException s_ex)
                {
                    RexBaseException sys_except = new RexBaseException(s_ex);
                    
                }
                catch (Exception ex)
                {
                    RexBaseException sys_except = new RexBaseException(ex.Message, ex.Message, true, false);

                }
                if (!b_sended)
                {

                    RCSendMail.add_global_queue(sm);
                    new REvent(ELogLevel.UA_LOG_WARN, ELogType.UA_LOGT_SYSTEM, "Ошибка отправки email-уведомления '" + this.name + "' пользователю " + addr_s, "").log();

                }

            }
            return b_sended;
        }
        /// <summary>
        /// Each call handles at most one file, the first entry GetFiles returns. Copying with
        /// overwrite and then deleting works as a move that replaces any file of the same name in
        /// dest_file_dir. The file is removed and the info event logged before the mail goes out,
        /// so a failed email does not leave the file to be found again. Any exception, such as a
        /// missing folder, is logged as an event and ends the call. If the exception comes from the
        /// copy, the source file stays and is found on the next call.
        /// </summary>
        public override void inspect(PsDb db_conn, RCSmtpNoterConfig smtpc)
        {
            
            String found_file_path = "";
            String dest_file_path = "";
            try
            {
                String dir_path;
                String file_mask;
                String mask = this.search_file_path_mask;
                file_utils.split_long_mask_for_short(mask, out dir_path, out file_mask);
                // An empty pattern is widened to "*", so any file in the folder triggers the
                // event.
                if (file_mask == "")
                    file_mask = "*";
                var di = new DirectoryInfo(dir_path);
                var cs_files = di.GetFiles(file_mask, SearchOption.TopDirectoryOnly);

                if (cs_files.Length > 0)
                {
                    found_file_path = cs_files[0].FullName;
                    if (this.dest_file_dir != "")
                    {
                        dest_file_path = Path.Combine( this.dest_file_dir,Path.GetFileName(found_file_path));
                        System.IO.File.Copy(found_file_path, dest_file_path, true);
                        System.IO.File.Delete(found_file_path);
                    }
                    else
                    {
                        System.IO.File.Delete(found_file_path);
                    }
                    String evname = "Сработало событие \"" + this.name + "\", найден файл - " + Path.GetFileName(found_file_path);
                    String evtext = "Сработало событие \"" + this.name + "\".\r\nнайденный файл " + found_file_path;
                    if (dest_file_path != "")
                        evtext += " - перенесен по пути - " + Path.GetDirectoryName(dest_file_path);
                    else
                        evtext += " - удален.";
                    new REvent(ELogLevel.UA_LOG_INFO, ELogType.UA_LOGT_SYSTEM, evname, evtext).log();
                    try_send_notify_on_file_appearance(found_file_path,  smtpc);

                }
                else
                {
                    // When nothing matches, the call only creates an REventTraceDisk entry, and no
                    // email is sent.
                    new REventTraceDisk("Контролируемое событие \"" + this.name + "\", не найдено файлов по маске поиска: " + this.search_file_path_mask, true);
                }
            }
            catch (Exception ex)
            {
                new REvent(ex).log();
            }
            

        }
        /// <summary>
        /// описание типа контролируемого события для пользователя
        /// </summary>
        public override String get_user_description()
        {
            return "Данный тип контролируемого события периодически проверяет наличие файла по заданной маске пути.\\r\\n В случае появления файла - высылается уведомление с указанным текстом а файл либо удаляется либо переносится в другую папку";
        }
        /// <summary>
        /// Restores the settings from get_xml_val output. A missing root leaves everything
        /// unchanged; otherwise to_addr and to_subj are cleared first. The mask, folder and body
        /// text are trimmed, so leading or trailing spaces and line breaks in the body template are
        /// lost on reload.
        /// </summary>
        protected override void unpack_from_xml(String _xml_data)
        {
            System.Xml.XmlDocument xDoc = new System.Xml.XmlDocument();
            System.IO.StringReader rzip_reader = new System.IO.StringReader(_xml_data);
            xDoc.Load(rzip_reader);
            XmlNode elem_main = xDoc.GetElementsByTagName("RCWeNotifyOther_CheckFileDir").Item(0);
            if (elem_main == null)
                return;
            to_addr = "";
            to_subj = "";
            for (int i = 0; i < elem_main.ChildNodes.Count; i++)
            {
                XmlElement cur_elem = (XmlElement)elem_main.ChildNodes[i];
                String elem_val = cur_elem.InnerText;
                if (cur_elem.Name == "search_file_path_mask")
                    search_file_path_mask = elem_val.Trim();
                if (cur_elem.Name == "dest_file_dir")
                    dest_file_dir = elem_val.Trim();
                                
                if (cur_elem.Name == "user_body_text")
                    user_body_text = elem_val.Trim();
                               

                if (cur_elem.Name == "to")
                    to_addr = elem_val;

                if (cur_elem.Name == "subj")
                    to_subj = elem_val;
                
            }


        }
        /// <summary>
        /// The three main fields are always written through xml_utils.form_child_elem_value.
        /// &lt;to&gt; and &lt;subj&gt; appear only when non-blank, and unpack_from_xml reads their
        /// absence back as empty.
        /// </summary>
        public override String get_xml_val()
        {

            String xml_val = "<RCWeNotifyOther_CheckFileDir>\r\n";
            xml_val += xml_utils.form_child_elem_value("search_file_path_mask", this.search_file_path_mask);
            xml_val += xml_utils.form_child_elem_value("dest_file_dir", this.dest_file_dir);
            xml_val += xml_utils.form_child_elem_value("user_body_text", this.user_body_text);
            
            if (to_addr.Trim() != "")
            {
                xml_val += "<to>";
                xml_val += xml_utils.str_to_xml( to_addr);
                xml_val += "</to>\r\n";
            }
            if (to_subj.Trim() != "")
            {
                xml_val += "<subj>";
                xml_val += xml_utils.str_to_xml( to_subj);
                xml_val += "</subj>\r\n";
            }

            xml_val += "</RCWeNotifyOther_CheckFileDir>\r\n";
            return xml_val;
        }
        
    }
}
