/*
 * Collects the parameters of a received archive, namely its name, client ID and request ID, plus
 * an error reason chosen from a fixed list, and stores them as a user request that sends a
 * negative response. The caller sets the public fields before showing the form, and the Load
 * handler copies them into the edit boxes. The user can fill the client and request IDs by hand or
 * read them from an XML envelope file through try_parse_cba_file. On confirmation btnOk_Click
 * builds an RCUserReq whose type depends on mode_6952 and saves it through db_conn, closing the
 * dialog with OK.
 */
namespace ixvobex
{
    public partial class CFormSmevRespSend : System.Windows.Forms.Form
    {

        /// <summary>
        /// Both flags are set by the caller. If both are true, the title gets both suffixes, and in
        /// try_parse_cba_file the 6952 element search wins because of the if/else-if order.
        /// </summary>
        public bool mode_ens_403;
        public bool mode_6952;

		/// <summary>
		/// Used only by save_db in btnOk_Click, so it must be assigned before the user confirms.
		/// </summary>
		public PsDb db_conn;
		/// <summary>
		/// These three values are copied into the text boxes on Load. The saved request takes the
		/// archive name from this field, not from edtArchName, so editing that box does not change
		/// what is stored.
		/// </summary>
		public string smev_arch_f_name = "";
		public string smev_client_id = "";
		public string smev_zapr_id = "";

		public CFormSmevRespSend()
        {
            InitializeComponent();
        }
        private void btnOk_Click(object sender, System.EventArgs e)
        {

            // All three boxes are required, and a value that is only whitespace counts as empty.
            if (edtArchName.Text.Trim()==""||edtClientId.Text.Trim()==""||edtZaprId.Text.Trim()=="")
            {
                base_utils.ShowErrorMessage("Необходимо задать все параметры!");
                return;
            }
            

            // Answering no falls through to DialogResult.Cancel, which closes the modal form
            // without saving.
            if (base_utils.ShowUserQuestion("Согласны сформировать Response по принятому архиву "+smev_arch_f_name+"\r\nс кодом ошибки: "+cbReason.Text+"?"))
            {
                // генерируем rc_usr_req - на отправку
                RCUserReq new_req = null;
                // mode_6952 selects the 6952 request type. Every other case, including neither
                // flag set, uses the 403 type. Both branches pass the same data: the archive name
                // field, the trimmed request and client IDs, and the reason text as shown, e.g.
                // "03 - отсутствует ЭП".
                if (this.mode_6952)
                {
                    new_req = new RCUserReq("Формирование отрицательного CМЭВ-ответа", new RCUserReqSendResponseSmev(
                   this.smev_arch_f_name,
                   edtZaprId.Text.Trim(),
                   edtClientId.Text.Trim(),
                   cbReason.Text,
                   RCUserReqType.RC_USER_REQ_6952_SEND_RESP)
              );
                }
                else
                {
                    new_req = new RCUserReq("Формирование отрицательного CМЭВ-ответа", new RCUserReqSendResponseSmev(
                        this.smev_arch_f_name,
                        edtZaprId.Text.Trim(),
                        edtClientId.Text.Trim(),
                        cbReason.Text, 
                        RCUserReqType.RC_USER_REQ_403_SEND_RESP)
                   );
                }
                
                
                // If saving fails, the warning is shown and DialogResult stays unset, so the form
                // remains open for another attempt.
                try
                { new_req.save_db(db_conn); }
                catch (System.Exception ex)
                {
                    base_utils.ShowInfoWarnMessage(ex.Message);
                    return;
                }

                // Setting DialogResult on a modal form closes it and returns OK to the caller.
                this.DialogResult = System.Windows.Forms.DialogResult.OK;
                return;
            }

            this.DialogResult = System.Windows.Forms.DialogResult.Cancel;
        }

        private void CFormSmevRespSend_Load(object sender, System.EventArgs e)
        {
            if (mode_6952)
            {
                this.Text = this.Text + " (поток 6952,КМ)";
            }
            if (mode_ens_403)
            {
                this.Text = this.Text + " (поток ЕНС 403)";
            }
            edtArchName.Text = this.smev_arch_f_name;
            edtClientId.Text = this.smev_client_id;
            edtZaprId.Text = this.smev_zapr_id;
            // Index 0 is the "00" no-errors entry, so a reason is always selected before the user
            // acts.
            cbReason.SelectedIndex = 0;


        }

        /// <summary>
        /// Функция считывания параметров входящего сообщения из xml-файла конверта СМЭВ-адаптера
        /// (client_id, ИдЗапрос и имя архива вложения)
        /// </summary>
        protected bool try_parse_cba_file(
          string cba_full_path, 
          out string found_client_id, 
          out string found_zapr_id, 
          out string afn_name)
        {
            // The outputs start empty, but a false result may still carry a client or request ID
            // found before the failing check.
            found_client_id = "";
            found_zapr_id = "";
            afn_name = "";

            // открываем xml файл конверта на разборку
            System.Xml.XmlDocument xDoc = new System.Xml.XmlDocument();
            // A missing file or malformed XML throws here, and the exception reaches the catch in
            // BtnSetCbaXml_Click.
            xDoc.Load(cba_full_path);

            // 1) определяем client_id конверта
            var xClientIdNodes = xDoc.GetElementsByTagName("clientId", "*");            
            // обязательно по стандарту протокола конверта, 
            // но для совместимости не обязательно (например при отсутствии xml_request и xml_response он может быть)
            if (xClientIdNodes.Count > 0)
            {
                var xClientId = xClientIdNodes[0];
                found_client_id = xClientId.InnerText.Trim();
            }

            // 2) определяем дату отправки исходного сообщения
            var xSendDateIdNodes = xDoc.GetElementsByTagName("SendingDate", "*");  // параметр не обязательный
            if (xSendDateIdNodes.Count > 0)
            {
                string send_date = xSendDateIdNodes[0].InnerText.Trim();
            }
            
            // 3) определяем по типу элемента <Запрос ...> тип обратного ответа (для 6952,КМ есть особенности: признак проверки логической согласованности запроса)
            if (mode_6952)
            {
                // The variable is reused for the request element. If neither mode is set, it still
                // holds the SendingDate nodes, and the count check below applies to those.
                xSendDateIdNodes = xDoc.GetElementsByTagName("DOCFNS440PRequest", "*"); // потребуется затем для поиска gu-id запроса
            }
            else if (mode_ens_403)
            {
                xSendDateIdNodes = xDoc.GetElementsByTagName("DOCVZKRORGRequest", "*"); // потребуется затем для поиска gu-id запроса
            }

           string kod_bin_zapr = "";
            // надо выбрать данные по запросу - но после анализа обязательно убедиться, что тип запроса адекватен xmlns:ns2="urn://x-artefacts-fns-docvzkrorg/root/313-20/4.0.3"
            // или же для 6952. anywhere =urn://x-artefacts-fns-docfns440p/root/314-08/1.0.1
            if (xSendDateIdNodes.Count == 1)
            {
                var xMsgReq = xSendDateIdNodes[0];
                // выбираем признак корректного запроса (xmlns:ns2) ==urn://x-artefacts-fns-docvzkrorg/root/313-20/4
                foreach (System.Xml.XmlAttribute attr in xMsgReq.Attributes)
                {
                    if (this.mode_ens_403)
                    {
                        if (attr.Value.Trim().StartsWith("urn://x-artefacts-fns-docvzkrorg/root/313-20/4"))
                        {
                            kod_bin_zapr = attr.Value.Trim();
                        }
                    }
                    if (this.mode_6952)
                    {
                        if (attr.Value.Trim().StartsWith("urn://x-artefacts-fns-docfns440p/root/314-08"))
                        {
                            kod_bin_zapr = attr.Value.Trim();
                        }
                    }
                    // в обосих вариантах ищем одинаковый тэг
                    if (attr.Name.Trim().EndsWith("ИдЗапрос"))
                    {
                        found_zapr_id = attr.Value.Trim();
                    }
                }

            }
            else
            {
                return false; // не нашли вообще описания транспортного конверта с описанием типа сообщения - это ошибка!
            }


            // For 403, the prefix match alone is not enough. A value ending "313-20/4.0.3"
            // continues, while one ending "313-20/4.0.2" passes the earlier prefix check but
            // returns false at the end. The 6952 branch accepts any value that matched its prefix.
            if (this.mode_ens_403 && kod_bin_zapr.EndsWith("root/313-20/4.0.3"))
            {
                // 4) Ищем точку присоединения в конверте вложений
                xSendDateIdNodes = xDoc.GetElementsByTagName("Вложение", "*");
                if (xSendDateIdNodes.Count > 0)
                {
                    var xVlDoc = xSendDateIdNodes[0]; // в ответе может быть только одно вложение

                    // The archive name is read from the ИмяАрхива attribute of the first Вложение
                    // element.
                    afn_name = xVlDoc.Attributes["ИмяАрхива"].Value.Trim();
                }

                // далее считываем имя файла вложения
                string b64_string = "";
                // The filePath text is only checked for being non-empty and is not returned to the
                // caller.
                xSendDateIdNodes = xDoc.GetElementsByTagName("filePath", "*");
                if (xSendDateIdNodes.Count > 0)
                {
                    var xVlDoc = xSendDateIdNodes[0];

                    b64_string = xVlDoc.InnerText.Trim();
                    // ok, нашли имя файла вложения
                }
               // Success requires both the archive name and the attachment file path to be found.
               if ((b64_string!="")&&(afn_name!=""))
               {
                   return true;
               }
               return false;
            }
            else
            if (this.mode_6952&&kod_bin_zapr!="")
            {
                // 4) Ищем точку присоединения в конверте вложений
                xSendDateIdNodes = xDoc.GetElementsByTagName("Вложение", "*");
                if (xSendDateIdNodes.Count > 0)
                {
                    var xVlDoc = xSendDateIdNodes[0]; // в ответе может быть только одно вложение
                    afn_name = xVlDoc.Attributes["ИмяАрхива"].Value.Trim();
                }

                // далее считываем имя файла вложения
                string b64_string = "";
                xSendDateIdNodes = xDoc.GetElementsByTagName("filePath", "*");
                if (xSendDateIdNodes.Count > 0)
                {
                    b64_string = xSendDateIdNodes[0].InnerText.Trim();
                    // ok, нашли имя файла вложения
                }
                if ((b64_string != "") && (afn_name != ""))
                {
                    return true;
                }
                return false;    
            }

            return false;
        }

        /// <summary>
        ///  для конверта из СМЭВ адаптера Минкома их конверт
        /// </summary>
        private void read_cba_in_msg_params(
           string source_xml_path,
           out string client_id,
           out string msg_zapr_id,
           out string arch_f_name)
        {
            // Only clears the three outputs and reads nothing from source_xml_path.
            msg_zapr_id = "";
            arch_f_name = "";
            client_id = "";
        }
        private void BtnSetCbaXml_Click(object sender, System.EventArgs e)
        {
            // The user picks an envelope file, it is parsed, and on success only the client and
            // request ID boxes are filled. The archive name box keeps its value.
            System.Windows.Forms.OpenFileDialog dlg = new System.Windows.Forms.OpenFileDialog();
            dlg.Filter = "файлы xml|*.xml";
            dlg.Title = "Укажите путь к xml-файлу конверта сообщения из папки СМЭВ-адаптера Минкомсвязи";

            string full_path = "";
            try
            {
                if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    
                    full_path = dlg.FileName;
                    string msg_client_id = "";
                    string msg_arch_filename = "";
                    string msg_zapr_id = "";
                    if (this.try_parse_cba_file(full_path,out msg_client_id,out msg_zapr_id,out msg_arch_filename))
                    {
                        // The comparison ignores case through ToUpper, so "abc.zip" and "ABC.ZIP"
                        // count as equal. A mismatch is thrown and reported by the catch below.
                        if (msg_arch_filename.ToUpper() != this.smev_arch_f_name.ToUpper())
                        {
                            throw new System.Exception("Имя архивного файла в конверте не соответствует имени архивного файла в данной форме!");
                        }
                        edtClientId.Text = msg_client_id;
                        edtZaprId.Text = msg_zapr_id;
                    }
                    else
                    {
                        // A false parse result, whether from a wrong request type or a missing
                        // attachment, is reported here with the same catch.
                        throw new System.Exception("в файле не найдены сведения о принятом сообщении по данному виду сведений!");
                    }
                }
            }
            catch (System.Exception ex)
            {
                // Every error, from file loading, parsing or the name check, ends here and leaves
                // the text boxes unchanged.
                base_utils.ShowErrorMessage("Ошибка открытия файла конверта : " + ex.Message, "Ошибка");
            }
        }
    }
}
