/*
 * Loads incoming receipt files into the database and ties each one to the outgoing documents it
 * answers. try_run takes the file list from the single input parameter and calls parse_xml_kvit
 * for each file. It then resolves the form tag, replaces any earlier row with the same receipt
 * GUID in s_files/s_files_ext, and links the receipt to its target documents through
 * s_files_inout. It ORs the receipt's result bits into their proc_status, logs events, sends
 * notifications and removes the input file. parse_xml_kvit_direct and parse_kliko_kvit are further
 * parsers with the same result-code scheme, but try_run calls neither. All state between steps
 * passes through the local variables of try_run and the out/ref parameters of the parsers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Data;
using Npgsql;
using System.Windows.Forms;
using System.Xml;
using System.Text.Json;

namespace ixvobex
{
/// <summary>
/// Operation with one file-list input parameter; the constructor fills input_params[0], which
/// init_controls shows in the editor and try_run reads at run time.
/// </summary>
class RCRuleOperationXmlParseKvit : RCRuleOperationBase
{
    //конструктор
    public RCRuleOperationXmlParseKvit()
    {
        op_name_idx = 10;
        op_info = "XmlParseKvit\r\n" +
            " - разбор и загрузка входящих квитанций файлов\r\n" +
            "Входные параметры:\r\n" +
            " параметр 1 - список файлов.\r\n"+
            "    Тип:Файловый, список.\r\n";
        // Exactly one parameter descriptor is created, so every later access uses index 0.
        input_params = new RCOpArgDescriptor[1];
        input_params[0] = new RCOpArgDescriptor();
        //описание входных параметров
        input_params[0].arg_info = "входной список файлов."+" (маска)";
        input_params[0].arg_name = "Входной список файлов";
        input_params[0].arg_type = RCOpArgType.OP_ARG_TYPE_FILE;
        //файловый список
        input_params[0].is_file_type = true;
        input_params[0].is_list = true;
        //--
        flag_in_files_removed = true;
        // try_run reads both fields directly, so it deletes processed files and blocks on an empty
        // list even though the overrides below return false.
        flag_may_block_process = true;
    }
    //-------------------
    //разбор и загрузка входящих квитанций файлов ИЭС1-2 (КЛИКО)
    //-------------------
    public static bool parse_xml_kvit_direct(string inp_file, ref string doc_key_okud, 
    ref EDocType doc_type, ref DateTime doc_otch_date, ref string short_doc_req,
    out string body_short, out uint result_proc,
    out string source_doc_guid, out string kvit_guid, out string err_txt)
    {
        // Parses a bare ИЭС1 or ИЭС2 XML receipt without a wrapper. All out values are reset
        // first, so they are defined even when false is returned. The ref values keep the caller's
        // contents unless the file supplies them. Any SystemException, including XML, parse and
        // null-reference errors from missing elements or attributes, ends in the catch, with
        // err_txt set and false returned.
        err_txt = "";
        result_proc = 0;
        source_doc_guid = "";
        var ret_b = false; //функция возвращает положительный результат
        body_short = "";
        kvit_guid = "";

        try
        {
            XmlDocument doc = new XmlDocument();
            // A missing file or malformed XML throws here; both exception types derive from
            // SystemException and are handled by the catch below.
            doc.Load(inp_file);
            
            XmlNode node = null;
            XmlNode node2 = null;
            // GetElementsByTagName is case-sensitive, so the upper-case tag is tried first and
            // then the lower-case spelling; only the first match is used.
            var node_list = doc.GetElementsByTagName("ИЭС1");
            if (node_list.Count > 0) node = node_list[0]; else
            {
                node_list = doc.GetElementsByTagName("иэс1");
                if (node_list.Count > 0) node = node_list[0];
            }
            // ИЭС2 is searched only when no ИЭС1 element exists, so a file containing both is
            // handled as ИЭС1.
            if (node == null)
            {
                node_list = doc.GetElementsByTagName("ИЭС2");
                if (node_list.Count > 0) node2 = node_list[0]; else
                {
                    node_list = doc.GetElementsByTagName("иэс2");
                    if (node_list.Count > 0) node2 = node_list[0];
                }
            }
            // Neither tag found: the throw goes straight to the catch, so err_txt carries this
            // message.
            if (node == null && node2 == null) throw new SystemException("формат входной квитанции не распознан!");
            //обработка ИЭС1
            if (node != null) 
            {
                doc_type = EDocType.DOC_TYPE_KLICO_IES1;
                // The GUID and the control code come from the root element's attributes, not from
                // the matched node; a missing attribute gives a null reference and the method
                // returns false.
                kvit_guid = doc.DocumentElement.Attributes["УникИдИЭС"].Value;
                // Int32.Parse throws on a non-numeric code. Code 0 gives result_proc 4, and any
                // other code, for example 2, gives 1.
                int err_num = Int32.Parse(doc.DocumentElement.Attributes["КодРезКонтроля"].Value);
                if (err_num == 0) result_proc = 4u;
                else result_proc = 1u;
                // body_short joins the numeric code and the result text, e.g. code 2 with text X
                // gives "2:X".
                body_short = err_num.ToString() + ":" + doc.DocumentElement.Attributes["РезКонтроля"].Value;
                // An empty node list yields null at index 0, so a missing РеквОЭС element fails on
                // the next line and the method returns false.
                XmlNode rek_node = doc.GetElementsByTagName("РеквОЭС")[0]; 
                source_doc_guid = rek_node.Attributes["УникИдОЭС"].Value;
                // The report date is overwritten only when the attribute exists; otherwise the
                // caller's value passed by ref stays.
                if (rek_node.Attributes["ОтчДата"] != null) 
                {
                    doc_otch_date = base_utils.otch_str_date_to_date(rek_node.Attributes["ОтчДата"].Value);
                }
                // Three spellings of the form-code attribute are checked in order and the first
                // present wins; if none exists, doc_key_okud keeps the caller's value.
                if (rek_node.Attributes["КодФормы"] != null) doc_key_okud = rek_node.Attributes["КодФормы"].Value; else
                if (rek_node.Attributes["Кодформы"] != null) doc_key_okud = rek_node.Attributes["Кодформы"].Value; else
                if (rek_node.Attributes["кодформы"] != null) doc_key_okud = rek_node.Attributes["кодформы"].Value;
                // Without a form code the request text is just the type name; with one it gets the
                // " на " suffix.
                if (doc_key_okud != "") short_doc_req = "ИЭС1 на " + doc_key_okud; else
                short_doc_req = "ИЭС1";
            }
            if (node2 != null) //обработка ИЭС2
            {
                doc_type = EDocType.DOC_TYPE_KLICO_IES2;
                kvit_guid = doc.DocumentElement.Attributes["УникИдИЭС"].Value;
                XmlNode rek_node = doc.GetElementsByTagName("РеквОЭС")[0]; 
                source_doc_guid = rek_node.Attributes["УникИдОЭС"].Value;
                if (rek_node.Attributes["ОтчДата"] != null) 
                {
                    doc_otch_date = base_utils.otch_str_date_to_date(rek_node.Attributes["ОтчДата"].Value);
                }
                 if (rek_node.Attributes["КодФормы"] != null) doc_key_okud = rek_node.Attributes["КодФормы"].Value; else
                if (rek_node.Attributes["Кодформы"] != null) doc_key_okud = rek_node.Attributes["Кодформы"].Value; else
                if (rek_node.Attributes["кодформы"] != null) doc_key_okud = rek_node.Attributes["кодформы"].Value;
                // Unlike the ИЭС1 branch, the suffix is always appended, so an empty form code
                // gives "ИЭС2 на " with nothing after it.
                short_doc_req = "ИЭС2 на " + doc_key_okud;
                // For ИЭС2 the control result is read from the ДанныеОЭС element rather than from
                // the root.
                rek_node = doc.GetElementsByTagName("ДанныеОЭС")[0];
                // Default is 8. Codes 0 or 3 change it to 32, and codes 1 or 4 to 16; any other
                // code, e.g. 2, leaves 8.
                result_proc = 8u;
                int err_num = Int32.Parse(rek_node.Attributes["КодРезКонтроля"].Value);
                if (err_num == 0 || err_num == 3) result_proc = 32u;
                if (err_num == 1 || err_num == 4) result_proc = 16u;
                body_short = err_num.ToString() + ":" + rek_node.Attributes["РезКонтроля"].Value;
            }
            // Reached only when every step above succeeded.
            ret_b = true;
        }
        catch (SystemException e)
        {
            ret_b = false;
            err_txt = e.Message;
            // The exception object is created but not thrown, so control falls through and returns
            // false with err_txt set.
            new RexBaseException(e);
        }
        return ret_b;
    }
    //-------------------
    //разбор и загрузка входящих служебных квитанций файлов ИЭС1-2 (КЛИКО)
    //-------------------
    public static bool parse_xml_kvit(string inp_file, ref string doc_key_okud, 
    ref EDocType doc_type, ref DateTime doc_otch_date, ref DateTime kvit_proc_date, 
    ref string short_doc_req,
    out string body_long, out string body_short, out uint result_proc,
    out string source_doc_guid, out string kvit_guid, out string err_txt, out string short_doc_fname,
    RCSignaConf sgn_conf = null)
    {
        // Parses a receipt file whose root is either a ТКвит service receipt or an ЭС wrapper. The
        // wrapper's Содержит attribute names the inner ИЭС1/ИЭС2, and its text holds that document
        // base64-encoded, possibly encrypted. try_run relies on this method to fill every value it
        // later writes to the database. As in parse_xml_kvit_direct, ref values persist unless
        // overwritten, and every SystemException becomes a false result with err_txt.
        short_doc_fname = "";
        err_txt = "";
        result_proc = 0;
        source_doc_guid = "";
        var ret_b = false; //функция возвращает положительный результат
        body_long = "";
        body_short = "";
        kvit_guid = "";

        try
        {
            XmlDocument doc = new XmlDocument();
            doc.Load(inp_file);
            
            XmlNode node = null;
            XmlNode node2 = null;
            XmlNode node3 = null;
            // A ТКвит element takes priority: when it is present, the ЭС wrapper is not examined
            // at all.
            var node_list = doc.GetElementsByTagName("ТКвит");
            var src_decr = false;
            var dst_crypt = false;
            if (node_list.Count > 0) node = node_list[0]; else
            {
                node_list = doc.GetElementsByTagName("ЭС");
                if (node_list.Count > 0) 
                {
                    // Two specific values of ШифрованиеЭС are recognized. One sets dst_crypt, so
                    // the payload is decrypted with sgn_conf; the other sets src_decr, so the
                    // payload is rejected. Any other value, or no attribute, leaves the decoded
                    // payload as it is.
                    if(node_list[0].Attributes["ШифрованиеЭС"] != null)
                    {
                        dst_crypt = node_list[0].Attributes["ШифрованиеЭС"].Value == "Сигнатура";
                        src_decr = node_list[0].Attributes["ШифрованиеЭС"].Value == "Верба";
                    }
                    // Содержит is required on the wrapper; without it a null reference ends
                    // parsing, and a value that names neither type leaves node2 and node3 null, so
                    // the format error below is thrown.
                    var dst_doc = node_list[0].Attributes["Содержит"].Value;
                    if (dst_doc == "ИЭС1" || dst_doc == "иэс1")  node2 = node_list[0];
                    if (dst_doc == "ИЭС2" || dst_doc == "иэс2")  node3 = node_list[0];
                    // The embedded file name serves both as the temporary file name for decryption
                    // and as the value required by the final check.
                    if (node_list[0].Attributes["ИмяФайлаЭС"] != null) short_doc_fname = node_list[0].Attributes["ИмяФайлаЭС"].Value;
                }
            }
            if (node == null && node2 == null && node3 == null) throw new SystemException("формат входной квитанции не распознан!");
            //--
            if (node != null)  //служебный документ
            {
                // Clearing the form code makes try_run resolve the tag of a ТКвит by GUID lookup
                // instead of by form code.
                doc_key_okud = "";
                doc_type = EDocType.DOC_TYPE_TK_KVIT;
                body_short = "";
                // For a service receipt the whole file text, read with the system default
                // encoding, becomes body_long.
                body_long = File.ReadAllText(inp_file, System.Text.Encoding.Default);
                short_doc_fname = Path.GetFileName(inp_file);
                kvit_guid = node.Attributes["УникИдКвит"].Value;
                // When УникИдТК is absent, source_doc_guid gets the fixed string shown, which
                // try_run then uses in its GUID queries.
                if(node.Attributes["УникИдТК"] != null) source_doc_guid = node.Attributes["УникИдТК"].Value;
                else source_doc_guid = "0000-0000-0000-0000";
                // Получен is required; its parsed value reaches try_run as kvit_proc_date and is
                // written to s_tr_files.evt_time.
                kvit_proc_date = base_utils.StrDisToDateTime(node.Attributes["Получен"].Value);
                // Children are scanned in order, so the last Пояснение child wins.
                for (int i=0; i<node.ChildNodes.Count; i++)
                {
                    if (node.ChildNodes[i].Name == "Пояснение") body_short = node.ChildNodes[i].InnerText;
                }
                // A non-blank explanation gives 512. Try_run tests that bit to mark delivery
                // errors, raise the warning level, OR the bits into the source files and send
                // notifications. A blank one gives 256 plus a fixed text.
                if (body_short.Trim() != "") result_proc = 512u;
                else 
                {
                    body_short = "без пояснений (OK)";
                    result_proc = 256u;
                }
                short_doc_req = "ТКвит на исх " + source_doc_guid;
            }
            //--
            if (node2 != null) //ИЭС1
            {
                doc_type = EDocType.DOC_TYPE_KLICO_IES1;
                // The wrapper's whole inner text is base64-decoded; invalid base64 throws
                // FormatException and the method returns false.
                byte[] tk_bytes2 = System.Convert.FromBase64String(node2.InnerText);
                // Decryption is done by file: the bytes are written to a temporary file and
                // decrypted in place, since the same path is both input and output. The result is
                // read back and the temporary file is deleted. Without sgn_conf an exception is
                // raised instead.
                if (dst_crypt)
                {
                    if (sgn_conf != null)
                    {
                        // Path.GetFileName keeps only the name part of the embedded file name, so
                        // the temporary file is placed in xml_tmp_dir.
                        string tmp_f_name = Path.Combine(RCXmlOutDocument.xml_tmp_dir, Path.GetFileName(short_doc_fname));
                        File.WriteAllBytes(tmp_f_name,tk_bytes2);
                        RCSignaContext sig_ctx = new RCSignaContext();
                        string decrypt_err = "";
                        sig_ctx.decrypt_file_sconf(out decrypt_err, tmp_f_name, tmp_f_name, sgn_conf);
                        tk_bytes2 = File.ReadAllBytes(tmp_f_name);
                        File.Delete(tmp_f_name);
                    }
                    else throw new SystemException("Не могу выбрать конф.для сигнатуры и дешифрации!");
                }
                else if(src_decr) throw new SystemException("В данной версии не поддерж.шифрованные Вербой квитанции!");
                // body_long is the decrypted payload decoded with the system default encoding, not
                // the wrapper text.
                body_long = System.Text.Encoding.Default.GetString(tk_bytes2);
                var doc2 = new XmlDocument();
                // The stream must be rewound to position 0 after writing, or Load would start
                // reading at the end and find no document.
                MemoryStream stream2 = new MemoryStream();
                stream2.Write(tk_bytes2, 0, tk_bytes2.Length);
                stream2.Seek(0, SeekOrigin.Begin);
                doc2.Load(stream2);
                // From here parsing mirrors the ИЭС1 branch of parse_xml_kvit_direct, but reads
                // the decoded payload doc2 instead of the file.
                kvit_guid = doc2.DocumentElement.Attributes["УникИдИЭС"].Value;
                int err_num = Int32.Parse(doc2.DocumentElement.Attributes["КодРезКонтроля"].Value);
                // Same mapping as before: code 0 gives 4, anything else gives 1.
                if (err_num == 0) result_proc = 4u;
                else result_proc = 1u;
                body_short = err_num.ToString() + ":" + doc2.DocumentElement.Attributes["РезКонтроля"].Value;
                XmlNode rek_node = doc2.GetElementsByTagName("РеквОЭС")[0]; 
                source_doc_guid = rek_node.Attributes["УникИдОЭС"].Value;
                if (rek_node.Attributes["ОтчДата"] != null) 
                {
                    doc_otch_date = base_utils.otch_str_date_to_date(rek_node.Attributes["ОтчДата"].Value);
                }
                if (rek_node.Attributes["КодФормы"] != null) doc_key_okud = rek_node.Attributes["КодФормы"].Value; else
                if (rek_node.Attributes["Кодформы"] != null) doc_key_okud = rek_node.Attributes["Кодформы"].Value; else
                if (rek_node.Attributes["кодформы"] != null) doc_key_okud = rek_node.Attributes["кодформы"].Value;
                if (doc_key_okud != "") short_doc_req = "ИЭС1 на " + doc_key_okud; else
                short_doc_req = "ИЭС1";
            }
            //--
            if (node3 != null) //обработка ИЭС2
            {
                doc_type = EDocType.DOC_TYPE_KLICO_IES2;
                // Same decode and decrypt sequence as the ИЭС1 branch, applied to the ИЭС2
                // payload.
                byte[] tk_bytes2 = System.Convert.FromBase64String(node3.InnerText);
                if (dst_crypt)
                {
                    if (sgn_conf != null)
                    {
                        string tmp_f_name = Path.Combine(RCXmlOutDocument.xml_tmp_dir, Path.GetFileName(short_doc_fname));
                        File.WriteAllBytes(tmp_f_name,tk_bytes2);
                        RCSignaContext sig_ctx = new RCSignaContext();
                        string decrypt_err = "";
                        sig_ctx.decrypt_file_sconf(out decrypt_err, tmp_f_name, tmp_f_name, sgn_conf);
                        tk_bytes2 = File.ReadAllBytes(tmp_f_name);
                        File.Delete(tmp_f_name);
                    }
                    else throw new SystemException("Не могу выбрать конф.для сигнатуры и дешифрации!");
                }
                else if(src_decr) throw new SystemException("В данной версии не поддерж.шифрованные Вербой квитанции!");

                // The payload is loaded from memory; here the XML is parsed before body_long is
                // filled.
                var doc3 = new XmlDocument();
                MemoryStream stream3 = new MemoryStream();
                stream3.Write(tk_bytes2, 0, tk_bytes2.Length);
                stream3.Seek(0, SeekOrigin.Begin);
                doc3.Load(stream3);
                body_long = System.Text.Encoding.Default.GetString(tk_bytes2);
                kvit_guid = doc3.DocumentElement.Attributes["УникИдИЭС"].Value;
                XmlNode rek_node = doc3.GetElementsByTagName("РеквОЭС")[0]; 
                source_doc_guid = rek_node.Attributes["УникИдОЭС"].Value;
                if (rek_node.Attributes["ОтчДата"] != null) 
                {
                    doc_otch_date = base_utils.otch_str_date_to_date(rek_node.Attributes["ОтчДата"].Value);
                }
                if (rek_node.Attributes["КодФормы"] != null) doc_key_okud = rek_node.Attributes["КодФормы"].Value; else
                if (rek_node.Attributes["Кодформы"] != null) doc_key_okud = rek_node.Attributes["Кодформы"].Value; else
                if (rek_node.Attributes["кодформы"] != null) doc_key_okud = rek_node.Attributes["кодформы"].Value;
                short_doc_req = "ИЭС2 на " + doc_key_okud;
                rek_node = doc3.GetElementsByTagName("ДанныеОЭС")[0]; 
                // Same ИЭС2 mapping: default 8, codes 0 or 3 give 32, codes 1 or 4 give 16.
                result_proc = 8u;
                int err_num = Int32.Parse(rek_node.Attributes["КодРезКонтроля"].Value);
                if (err_num == 0 || err_num == 3) result_proc = 32u;
                if (err_num == 1 || err_num == 4) result_proc = 16u;
                body_short = err_num.ToString() + ":" + rek_node.Attributes["РезКонтроля"].Value;
            }
            // A ТКвит always gets the input file's name, so this check can fail only for an ЭС
            // wrapper without ИмяФайлаЭС; the method then returns false even though parsing
            // succeeded.
            if(short_doc_fname == "") throw new SystemException("В тексте ТК квитанции не найден атрибут 'имя файла'");
            ret_b = true;
        }
        catch (SystemException e)
        {
            ret_b = false;
            err_txt = e.Message;
            new RexBaseException(e);
        }
        return ret_b;
    }
    // чтение входящего ИЭС1\ИЭС2 (КЛИКО)
    public bool  parse_kliko_kvit(string inp_file, 
       out string key_okud, out string key_date, out EDocType doc_type,
       out EDocKeyType key_type,
       out string body_long, out string body_short, out uint result_proc, 
       out string err_txt )
    {
        // Reads a plain-text ИЭС1/ИЭС2 receipt made of "key: value" lines in code page 866. Every
        // out value is given a default first, so callers see defined values even on failure.
        // Success depends on result_proc being set, which happens only at a result line reached
        // after the type line.
        err_txt = "";
        key_okud = "";
        key_date = "";
        doc_type = EDocType.DOC_TYPE_NOT_SET; 
        // Defaults to the G key type when no "Тип отчета:" line matches.
        key_type = EDocKeyType.KEY_DOC_KLIKO_G_REP_DAILY;
        body_long = "";
        body_short = "";
        result_proc = 0;
        string filepackokud = "";
        bool ret_b = true;

        // A missing file returns false at once with only the not-found message.
        if (!File.Exists(inp_file))
        {
            err_txt = "";
            err_txt += " Не найден файл - " + inp_file;
            return false;
        }
        // The file is read twice: as lines for scanning and as one text for body_long, both in
        // code page 866.
        string[] lines = File.ReadAllLines(inp_file, System.Text.Encoding.GetEncoding(866));
        body_long = File.ReadAllText(inp_file, System.Text.Encoding.GetEncoding(866));
        //--
        for (int i = 0; i < lines.Length; i++)
        {
            string ln_t = lines[i];
            string par_val = "";
            // IndexOf > 0 requires a colon after the first character; par_val is the trimmed text
            // after the first colon, and lines without one leave it empty.
            if (ln_t.IndexOf(':') > 0) 
            { 
                par_val = ln_t.Substring(ln_t.IndexOf(':') + 1); 
                par_val = par_val.Trim(); 
            }
            // Only the exact values ИЭС1 and ИЭС2 set the type; anything else leaves
            // DOC_TYPE_NOT_SET.
            if (ln_t.StartsWith("Тип ИЭС:"))
            {
                if (par_val == "ИЭС1")
                {
                    doc_type = EDocType.DOC_TYPE_KLICO_IES1;
                }
                if (par_val == "ИЭС2")
                {
                    doc_type = EDocType.DOC_TYPE_KLICO_IES2;
                }
            }
            //ищем в нем код формы ОКУД
            if (ln_t.StartsWith("Код формы по ОКУД:") ) key_okud = par_val;

            //ищем в нем код пакета форм
            if (ln_t.StartsWith("Код пакета форм:") ) filepackokud = par_val;

            //ищем в нем тип год или квартал
            if (ln_t.StartsWith("Тип отчета:"))
            {
                // Only the first two characters decide the type: "k-xyz" becomes "k-" and gives K,
                // while "G 1" becomes "G " and, trimmed to "G", gives G.
                if (par_val.Length > 2) par_val = par_val.Remove(2);
                par_val = par_val.Trim();
                if (par_val == "g" || par_val == "G" || par_val == "g-" || par_val == "G-")
                {
                    key_type = EDocKeyType.KEY_DOC_KLIKO_G_REP_DAILY;
                }
                if (par_val == "k" || par_val == "K" || par_val == "k-" || par_val == "K-")
                {
                    key_type = EDocKeyType.KEY_DOC_KLIKO_K_REP_DAILY;
                }
            }
            //ищем в нем  месяц-год
            if (ln_t.StartsWith("Отчетная дата:", StringComparison.OrdinalIgnoreCase)) key_date = par_val;
            //ищем в нем  результат
            if (ln_t.StartsWith("Результат:", StringComparison.OrdinalIgnoreCase) || ln_t.StartsWith("Результат контроля:", StringComparison.OrdinalIgnoreCase))
            {
                // body_short_t collects the result text plus the following lines, while
                // body_short2 keeps only the text on the result line itself, which alone is used
                // to classify the result.
                string body_short_t = "";
                body_short_t = ln_t.Substring(ln_t.IndexOf(":") + 1);
                string body_short2 = body_short_t;
                // Non-blank lines after the result line are appended, each followed by CRLF, until
                // a line starting with "o000000" or the end of the file.
                for (int k = i + 1 ; k < lines.Length; k++)
                {
                    string ln_k = lines[k];
                    if (ln_k.StartsWith("o000000", StringComparison.Ordinal)) break;
                    if (ln_k.Trim() != "" && !ln_k.StartsWith("o000000", StringComparison.Ordinal)) 
                    {
                        body_short_t = body_short_t + ln_k + "\r\n";
                    }
                }
                // Classification uses doc_type as it stands now, so the "Тип ИЭС:" line must come
                // before the result line or result_proc stays 0.
                if (doc_type == EDocType.DOC_TYPE_KLICO_IES1) 
                {
                    // The exact phrase anywhere in the result line, case-insensitively, gives 4;
                    // otherwise 1.
                    if (body_short2.IndexOf("Подлинность и целостность ОЭС подтверждена. ОЭС принят в обработку", StringComparison.OrdinalIgnoreCase) > -1)
                        result_proc = 4u;
                    else result_proc = 1u;
                }
                if (doc_type == EDocType.DOC_TYPE_KLICO_IES2) 
                {
                    //извлекаем код результата
                    string res_num_s = "";
                    bool  is_ok = false;
                    // Extracts a leading number: spaces before it are skipped, digits are
                    // collected, and a space after the digits confirms it. Any other character
                    // stops the scan unconfirmed.
                    for (int j = 0; j < body_short2.Length; j++)
                    {
                        char c = body_short2[j];
                        if (c != ' ' && !Char.IsDigit(c)) break;
                        if (c == ' ')
                        {
                            if (res_num_s.Length > 0) { is_ok = true; break; }
                            continue;
                        }
                        res_num_s += c.ToString();
                    }
                    // Traces: " 0 text" confirms "0" and gives 32, " 1 text" gives 16, "12 text"
                    // stays 8, and "0" at the very end or "0:" stays 8, since no space confirms
                    // them.
                    result_proc = 8u;
                    if (is_ok && res_num_s.Length > 0) 
                    {
                        if (res_num_s == "0") result_proc = 32u;
                        if (res_num_s == "1") result_proc = 16u;
                    }
                }
                body_short = body_short_t;
                // Only the first result line is processed; the scan ends here, so any later key
                // lines are ignored.
                break;
            }
        }
        // result_proc 0 means no result line was found or the type was unknown when it was
        // reached; this alone decides failure.
        if (result_proc == 0) ret_b = false;
        if (!ret_b)
        {
            err_txt = "";
            err_txt += "ошибка чтения формата файла - " + inp_file;
        }
        // Both texts are cut at the first "o000000" marker, dropping the trailing block that
        // starts there.
        if (body_long.IndexOf("o000000", StringComparison.Ordinal) > -1) 
            body_long = body_long.Remove(body_long.IndexOf("o000000", StringComparison.Ordinal));
        if (body_short.IndexOf("o000000", StringComparison.Ordinal) > -1) 
            body_short = body_short.Remove(body_short.IndexOf("o000000", StringComparison.Ordinal));
        //сопоставим коды формы, полученный из текта ИЭС  и из заголовка документа
        //в самом заголовке код пакета формы - часть первая
        if (key_okud == "") key_okud = filepackokud;
        // The package code is used only when no form-code line was read before the scan stopped.
        return ret_b;
    }

    /// <summary>
    /// try_run reads the flag_may_block_process field, which the constructor sets to true, not this
    /// override.
    /// </summary>
    public override bool is_RO_flag_may_block_process()
    {
        return false; //в любом случае операция при разборе квитанции не должна блокировать дальнейший процесс в группе
    }
    /// <summary>
    /// Likewise, try_run checks the flag_in_files_removed field, so input files are still deleted
    /// regardless of this override.
    /// </summary>
    public override bool is_RO_flag_in_files_removed()
    {
        return false;
    }
    /// <summary>
    /// The new instance starts with the constructor's parameter descriptors and flags, and then the
    /// base-class parameters are copied over from this one.
    /// </summary>
    public override RCRuleOperationBase create_copy()
    {
        var ret_op = new RCRuleOperationXmlParseKvit();
        ret_op.copy_base_class_params_from(this);
        return ret_op;
    }
    //-----------------
    //графическая инициализация
    //
    public override void init_controls(CFormRuleOpEdit op_form)
    {
        //заполняем заголовок
        op_form.Text = get_sdt_form_capture(op_form.op_n_pos);
        // Only input_params[0] is placed on the form, as the one editable file-list parameter.
        op_form.init_base_geometry(0);
        op_form.fill_extra_params_panel();
        //заполняем контролы с входными параметрами
        op_form.fill_input_agr_ctrl(input_params[0], 1, false, false, false, null, null);
    }
    //-------------------
    //реализация запуска операции
    //
    public override bool try_run(RCWorkContext context, RCStrProcessor s_proc, RCFileRecoverer f_recvr, bool is_background_mode)
    {
        bool ret_b = false;
        //передаем параметр обработчку строк (для красоты лога)
        s_proc.reset_for_new_op();
        s_proc.fill_input_runtime_values(input_params, get_op_name(), flag_in_files_removed, flag_may_block_process, f_recvr);
        //извлекаем входные параметры и проверяем типы
        string[] f_names = null;
        // f_names stays null or empty when the parameter resolves to no files, which selects the
        // else branch at the end.
        input_params[0].get_rt_values(out f_names);

        PsDb db_con = context.get_db_con();
        if (f_names != null && f_names.Length > 0 )
        {
            //вся последовательность действий трушная - (так вот надо)
            try
            {
                // The success count is raised before any file is processed; a failing file later
                // sets ret_b to false, but the count is not changed back.
                ret_b = true;
                context.inc_succ_op_count();
                context.flush_virtual_events();
                //-----
                for (int file_count = 0; file_count < f_names.Length; file_count++)
                {
                    //---- добавляем запись в таблицу - файлы
                    long new_file_id = db_con.get_seq_and_incr("s_files_file_id_seq");
                    // The file id comes from the sequence before parsing, so a file that later
                    // fails to parse still uses up one value.
                    string f_short_name = file_utils.get_short_f_name(f_names[file_count]);
                    string f_path = file_utils.get_path(f_names[file_count]);
                    // Creation time is stored in UTC, while doc_otch_date stays DateTime.MinValue
                    // unless the receipt or the database supplies a date.
                    DateTime act_date = DateTime.UtcNow;
                    string doc_key_okud = "";
                    // doc_type starts as the service type, and the parser overwrites it only for
                    // ИЭС1/ИЭС2 payloads.
                    EDocType doc_type = EDocType.DOC_TYPE_TK_KVIT;
                    DateTime doc_otch_date = DateTime.MinValue;
                    DateTime kvit_proc_date = DateTime.MinValue;
                    string short_doc_req2 = "";
                    string body_long2 = "", body_short2 = "";
                    uint result_proc2 = 0;
                    string source_doc_guid2 = "";
                    string kvit_guid2 = "";
                    string err_text_t = "";
                    string file_name_t = "";

                    // The primary signature configuration is passed so that encrypted ЭС payloads
                    // can be decrypted; if it is null, parsing such files fails.
                    RCSignaConf sc = context.get_f_data().get_primaty_signa_conf();
                    //сначала пытаемся грузить по формату входной квитки из ОР ФКУ
                    ret_b = parse_xml_kvit(f_names[file_count], ref doc_key_okud,  ref doc_type,
                          ref doc_otch_date, ref kvit_proc_date, ref short_doc_req2, out body_long2, out body_short2, 
                          out result_proc2, out source_doc_guid2, out kvit_guid2, out err_text_t, out file_name_t, sc);

                    // Parse failure: the error is logged against the file. With file backup on,
                    // the loop moves to the next file with ret_b true; otherwise the error is
                    // recorded, the loop stops and ret_b stays false.
                    if(!ret_b)
                    {
                        new REventRuleFileError(f_recvr, context, err_text_t, f_names[file_count]).log();
                        if(context.get_rule_use_file_backup()) 
                        {
                            ret_b = true; //не будем рвать цепочку
                            continue; //обработаем следующий
                        } 
                        context.set_last_rule_end_res(RCWorkContext.ELastRuleEndRes.LAST_RULE_RES_WAS_ERROR, err_text_t);
                        break;
                    }    
                    // Single quotes are doubled so the GUID can sit inside the SQL string literals
                    // built below.
                    string source_doc_guid_sql = source_doc_guid2.Replace("'", "''");
                    //-----даже для квиток ИЭС1-2 загружаем не документы, а квитки
                    //--поиск тега и даты документа, на который распространяется квитанция
                    RCTagCollection tags =  context.get_f_data().get_form_tags(false);
                    // doc2kvit_tag_id stays -1 when no tag is found, and that value is stored in
                    // s_files and passed to the events.
                    RCFormTag doc2kvit_tag = null;
                    List<System.Tuple<RCFormTag, DateTime>> doc2kvit_list = new List<System.Tuple<RCFormTag, DateTime>>();
                    int doc2kvit_tag_id = -1;
                    //для ИЭС1-2 можно универсальным способом определить тег из отчетной даты и кода по ОКУД
                    if (doc_key_okud != "")
                    {
                        // ИЭС1/ИЭС2 receipts with a form code resolve the tag directly; a ТКвит
                        // arrives with an empty code and takes the GUID branch.
                        doc2kvit_tag = tags.get_tag_by_okud(doc_key_okud);
                        if (doc2kvit_tag != null) doc2kvit_tag_id = doc2kvit_tag.get_id();
                    }
                    else if (source_doc_guid2 != "") 
                    { 
                        NpgsqlDataReader docv1 = null; 
                        // Looks up the answered document by GUID, either on s_files itself or on a
                        // wrapper row in s_tr_files joined through s_files2tr.
                        db_con.do_exec_query("select s_files.tag_id,  s_files.doc_date " 
                        + " FROM s_files " 
                        + " LEFT JOIN s_files2tr ON s_files.file_id = s_files2tr.file_id " 
                        + " LEFT JOIN s_tr_files ON s_files2tr.tr_file_id  = s_tr_files.tr_file_id "
                        + " WHERE s_files.file_guid = "+ "'"+ source_doc_guid_sql + "'" 
                        + " OR    s_tr_files.file_guid = "+ "'"+ source_doc_guid_sql + "'" 
                        + " AND s_files.tag_id > -1", out docv1);
                        // Each row overwrites the tag id, tag and date, so the last row wins.
                        // Every row with a date and a known tag is also kept in doc2kvit_list for
                        // the ТКвит notifications below.
                        while(docv1.Read())
                        {
                            doc2kvit_tag_id = (int)docv1["tag_id"];
                            doc2kvit_tag = tags.get_tag_by_id(doc2kvit_tag_id); //можно сдесь и получить тег
                            if(docv1["doc_date"] != DBNull.Value) doc_otch_date = (DateTime)docv1["doc_date"]; 
                            if(docv1["doc_date"] != DBNull.Value && doc2kvit_tag != null)
                            {//кроме этого, нам нужно на всякий случай найти тег и дату всех квитков - вдруг мы примем ТКВИТ, а ошибка была в ИЭС2
                                doc2kvit_list.Add(new Tuple<RCFormTag, DateTime>(doc2kvit_tag, doc_otch_date));
                            }
                        }
                        docv1.Close();
                        // The second lookup, by file_guid2, runs only when the first found no
                        // known tag.
                        if(doc2kvit_tag == null)
                        {
                            db_con.do_exec_query("select s_files.tag_id,  s_files.doc_date " 
                            + " FROM s_files " 
                            + " LEFT JOIN s_files2tr ON s_files.file_id = s_files2tr.file_id " 
                            + " LEFT JOIN s_tr_files ON s_files2tr.tr_file_id  = s_tr_files.tr_file_id "
                            + " WHERE s_files.file_guid2 = "+ "'"+ source_doc_guid_sql + "'" 
                            + " OR    s_tr_files.file_guid = "+ "'"+ source_doc_guid_sql + "'"
                            + " AND s_files.tag_id > -1", out docv1);
                            while(docv1.Read())
                            {
                                doc2kvit_tag_id = (int)docv1["tag_id"];
                                doc2kvit_tag = tags.get_tag_by_id(doc2kvit_tag_id); //можно сдесь и получить тег
                                if(docv1["doc_date"] != DBNull.Value) doc_otch_date = (DateTime)docv1["doc_date"]; 
                                if(docv1["doc_date"] != DBNull.Value && doc2kvit_tag != null)
                                {//кроме этого, нам нужно на всякий случай найти тег и дату всех квитков - вдруг мы примем ТКВИТ, а ошибка была в ИЭС2
                                    doc2kvit_list.Add(new Tuple<RCFormTag, DateTime>(doc2kvit_tag, doc_otch_date));
                                }
                            }
                            docv1.Close();
                        }
                    }
                    //может прийти и повторная квитанция, в этом случае нужно удалить старую и вставить новую
                    //прежде чем производить вставки  - очистка старой   - удаляем старую и порождаем в аудите события
                    db_con.do_command_query("DELETE FROM s_files WHERE file_guid = " + sql_utils.StrOrNull(kvit_guid2), true, true);
                    //--
                    string query_t = "INSERT INTO s_files(file_id, dt_create, f_short_name, f_path, doc_date, str_doc_req,"
                        + "doc_internal_type, tag_id, str_proc_res, proc_status, s_rule_id,s_rule_str_name, io_type, file_guid) "
                        + "VALUES (" + new_file_id.ToString() + ", " + sql_utils.DateTime_ToSqlDateTimeStr(act_date, true) +  ",:param01,:param02,"
                        + sql_utils.DateTime_ToSqlDateTimeStr(doc_otch_date, true) +",'"+ short_doc_req2.Replace("'", "''")  + "',  "
                        + ((int)doc_type).ToString() + "," + doc2kvit_tag_id.ToString()  +",NULL,"
                        + result_proc2.ToString() +"," + context.get_curr_rule_id().ToString() +",:param03,"
                        + "1," + sql_utils.StrOrNull(kvit_guid2) +")";
                    // The s_files row is bound by :param01 to :param03 (short name, path, rule
                    // name); other values are inlined, and proc_status is result_proc2. The DELETE
                    // just before it removes a row with the same receipt GUID, so a repeated
                    // receipt replaces the old one.
                    db_con.do_command_query_par(query_t, new string[] {f_short_name, f_path, context.get_curr_rule_name()} , true, true);
                    //--
                    if (doc_type != EDocType.DOC_TYPE_TK_KVIT)
                    {
                        // For ИЭС1/ИЭС2 the original file is also stored as a large object, and
                        // its OID goes into file_data; a ТКвит keeps only the two texts.
                        uint sql_f_id = db_con.load_file_to_oid(f_names[file_count]);
                        //как сохранить весь документ вместе с головной и концевой обвязкой? Запишем его еще и в OID
                        query_t = "INSERT INTO s_files_ext(file_id, body_long, body_short,file_data) "
                            + "VALUES (" + new_file_id.ToString() + ", :param01, :param02, " + sql_f_id.ToString() +" )";
                        db_con.do_command_query_par(query_t, new string[] {body_long2, body_short2 } , true, true);
                    }
                    else
                    {
                        // A ТКвит row gets only the long and short texts, with no stored file.
                        query_t = "INSERT INTO s_files_ext(file_id, body_long, body_short) "
                            + "VALUES (" + new_file_id.ToString() + ", :param01, :param02 )";
                        db_con.do_command_query_par(query_t, new string[] {body_long2, body_short2 } , true, true);
                    }
                    //---поиск документов, на которые распространяется квитанция
                    //необходимо найти документы - если это ТКВИТ, то ТПД из ТРФР с GUID - output_guid
                    //если это ИЭС1 - то FKK и 78n из ТРФР с GUID - output_guid
                    //если это ИЭС2 - то документ из ТРФР  с GUID - output_guid
                    NpgsqlDataReader tfd = null;
                    // A ТКвит targets wrapper rows in s_tr_files by GUID; other receipts target
                    // s_files rows by GUID.
                    if (doc_type == EDocType.DOC_TYPE_TK_KVIT)
                    {
                        db_con.do_exec_query("SELECT tr_file_id "
                            + "  FROM s_tr_files WHERE  file_guid = " + "'" + source_doc_guid_sql + "'", out tfd);
                    }
                    else
                    {
                        db_con.do_exec_query("SELECT file_id "
                            + "  FROM s_files WHERE  file_guid = " + "'" + source_doc_guid_sql + "'", out tfd);
                    }
                    // Despite its name, the list holds s_tr_files ids for a ТКвит and s_files ids
                    // otherwise.
                    List<int> tr_file_id_list = new List<int>();
                    while (tfd.Read())
                    {
                        if (doc_type == EDocType.DOC_TYPE_TK_KVIT)
                            tr_file_id_list.Add((int)tfd["tr_file_id"]);
                        else
                            tr_file_id_list.Add((int)tfd["file_id"]);
                    }
                    tfd.Close();
                    //Так бывает?
                    if (doc_type != EDocType.DOC_TYPE_TK_KVIT && tr_file_id_list.Count == 0)
                    {
                        // When no ИЭС target matched file_guid, the target is searched by
                        // file_guid2 instead.
                        db_con.do_exec_query("SELECT file_id "
                            + "  FROM s_files WHERE  file_guid2 = " + "'" + source_doc_guid_sql + "'", out tfd);
                        while (tfd.Read())
                        {
                            {
                                tr_file_id_list.Add((int)tfd["file_id"]);
                            }
                        }
                        tfd.Close();
                    }
                    //--
                    for(int file_id_count = 0; file_id_count < tr_file_id_list.Count; file_id_count++)
                    {
                        int tr_file_id = tr_file_id_list[file_id_count];
                        if (doc_type == EDocType.DOC_TYPE_TK_KVIT)
                        {
                            //рейтинг доставленности
                            ERexDelivStatus rex_deliv_res = ERexDelivStatus.DOC_REX_DLV_OK; //уходящий документ обработан ФКУ корректно
                            // Bit 512 gives an error delivery status; 256 and any other value give
                            // OK.
                            if (result_proc2 == 512u) 
                            {
                                rex_deliv_res = ERexDelivStatus.DOC_REX_DLV_ERROR;
                            }
                            else rex_deliv_res = ERexDelivStatus.DOC_REX_DLV_OK;
                            DateTime kvit_proc_date2 = DateTime.MinValue;
                            // When there is no receipt date, DateTime.MinValue is passed without
                            // conversion; otherwise the date is converted to UTC before it is
                            // stored in evt_time.
                            if(kvit_proc_date != DateTime.MinValue) kvit_proc_date2 = kvit_proc_date.ToUniversalTime();
                            db_con.do_command_query("UPDATE s_tr_files SET deliv_status = " + ((int)rex_deliv_res).ToString() 
                            + ",evt_time=  " + sql_utils.DateTime_ToSqlDateTimeStr(kvit_proc_date2, true) 
                            + " WHERE tr_file_id = " + tr_file_id.ToString() , true,true);
                            //для ТКвит необходимо сделать выборку из таблицы связки файловых документов с документом-обертки
                            //--запрос коннекшена с файловыми документами
                            string query02 = 
                                "SELECT file_id "
                                + "FROM s_files2tr " 
                                + "WHERE tr_file_id=" + tr_file_id.ToString();
                            NpgsqlDataReader files_res2 = null;
                            // Collects the s_files ids linked to this wrapper, read as long; these
                            // are the documents the ТКвит actually answers.
                            db_con.do_exec_query(query02,  out files_res2);
                            List<long> file_id_list = new List<long>();
                            while(files_res2.Read())
                            {
                                file_id_list.Add((long)files_res2["file_id"]);
                            }
                            files_res2.Close();
                            //связываем найденные документы с входной квиткой...
                            for(int file_id_count2 = 0; file_id_count2 < file_id_list.Count; file_id_count2++)
                            {
                                long file_id2 = file_id_list[file_id_count2];
                                //комментируем стандарнтным способом...
                                db_con.do_command_query("DELETE FROM s_files_inout WHERE file_id_in = " + new_file_id.ToString() 
                                    + " AND file_id_out = " + file_id2.ToString(),true, true);
                                // Deleting before inserting keeps a single s_files_inout row per
                                // document/receipt pair when the same receipt is processed again.
                                db_con.do_command_query("INSERT INTO s_files_inout(file_id_out, file_id_in) VALUES (" + file_id2.ToString()
                                    + "," +  new_file_id.ToString() + ")",true, true);
                                //--корректируем бит состояния процесса обработки
                                //для ТКВИТ так: - если он с ошибкой, то необходимо еще
                                //--на файлах исходных вывести статус - пришла отбраковка с сервера формализации ФКУ
                                if((result_proc2 & 512u) != 0)
                                {
                                    // Only for bit 512: the source file's proc_status is read, the
                                    // receipt bits are ORed in and the result is written back. For
                                    // example, 4 | 512 gives 516. The reader is closed before the
                                    // UPDATE runs on the same connection.
                                    query02 = "SELECT proc_status FROM s_files WHERE file_id =" + file_id2.ToString();
                                    db_con.do_exec_query(query02, out files_res2);
                                    if(files_res2.Read())
                                    {
                                        // The column is read as int and then reinterpreted as uint
                                        // so the bitwise OR works on unsigned values.
                                        uint docs_proc_t = (uint)(int)files_res2["proc_status"];
                                        docs_proc_t |= result_proc2;
                                        files_res2.Close();
                                        query02="UPDATE s_files SET proc_status = " + docs_proc_t.ToString()
                                            + " WHERE file_id = " + file_id2.ToString();
                                        db_con.do_command_query(query02, true,true);
                                    }
                                    else files_res2.Close();
                                }
                            }
                        }
                        else
                        {
                            //--документы - ИЭС1-отделяем старый документ, если такой есть
                            //проставляем статус успешной обработки на входном документе
                            //вносим в платформу при мак-позиции в противном случае - уведомляем
                            //--комментируем стандарнтным способом старые документы
                            // в случае ИЭС2, если принят в обработку (КлиКо)
                            db_con.do_command_query("DELETE FROM s_files_inout WHERE file_id_in = " + new_file_id.ToString() 
                                + " AND file_id_out = " + tr_file_id.ToString(),true, true);
                            //--
                            db_con.do_command_query("INSERT INTO s_files_inout(file_id_out, file_id_in) VALUES (" + tr_file_id.ToString()
                                    + "," +  new_file_id.ToString() + ")",true, true);
                            //--корректируем бит состояния процесса обработки - как?
                            //--прочитаем регистр обработки файла-исходника и добавим к нему бит
                            string query02 = "SELECT proc_status FROM s_files WHERE file_id =" + tr_file_id.ToString();
                            // ИЭС receipts always OR their bits into the target's proc_status. For
                            // example, 0 with an ИЭС2 code 1 gives 16, and 4 with an ИЭС1 result
                            // of 1 gives 5.
                            db_con.do_exec_query(query02, out tfd, true, true);
                            if(tfd.Read())
                            {
                                uint docs_proc_t = (uint)(int)tfd["proc_status"];
                                docs_proc_t |= result_proc2;
                                tfd.Close();
                                query02="UPDATE s_files SET proc_status = " + docs_proc_t.ToString()
                                    + " WHERE file_id = " + tr_file_id.ToString();
                                db_con.do_command_query(query02, true,true);
                            }
                            else tfd.Close();
                        }
                    }
                    //--генерируем события с описанием результата в лог
                    REventOp ve = new REventOp(context,this, REventOp.EOpEvenType.Op1on1);
                    ve.set_step_num(file_count);
                    ve.set_tag_form_id(doc2kvit_tag_id);
                    ve.log();
                    //--генерируем события в журнале аудита  - кроме старого ошибочного, мы еще генерируем и
                    //два события для выгрузки - по подсистемам - в первом подается заявка на выгрузку квитанций
                    //во втором - предлагается выгрузить квитанцию  - в зависимости от ИС назначения.
                    string evt_log_head= "";
                    string evt_log_body= "";
                    ELogLevel lev = ELogLevel.UA_LOG_INFO;
                    if (doc_type == EDocType.DOC_TYPE_TK_KVIT)
                    {
                        evt_log_head = 
                            "Получен ТКВИТ " + short_doc_req2 + ", результат: " +
                            CEDocProcStatus.get_str_long_val(result_proc2, body_short2);
                        // A ТКвит is logged as a warning only when bit 512 is set.
                        if ((result_proc2 & 512u) > 0) lev = ELogLevel.UA_LOG_WARN;
                    }
                    else
                    {
                        evt_log_head = 
                            "Получена квитанция " + short_doc_req2 + " на исх.документ с отчетной датой " 
                            + doc_otch_date.Date.ToShortDateString() + 
                            ", результат: " + CEDocProcStatus.get_str_long_val(result_proc2, body_short2);
                        // ИЭС receipts warn when bit 8 or bit 1 is set; for example, ИЭС2 code 2
                        // gives 8 and a warning, while 32, 16 and 4 stay at info level.
                        if ((result_proc2 & 8u) > 0 
                            || (result_proc2 & 1u) > 0) lev = ELogLevel.UA_LOG_WARN;
                    }
                    // The audit body repeats the header and appends the full receipt text.
                    evt_log_body = evt_log_head + "\r\n";
                    evt_log_body += "Полный текст квитанции:\r\n";
                    evt_log_body += body_long2;
                    //--
                    REventContext ev = new REventContext(context, lev, evt_log_head, evt_log_body);
                    // Audit event carrying the resolved tag id, -1 when no tag was found.
                    ev.set_tag_form_id(doc2kvit_tag_id);
                    ev.log();
                    //генерируем уведомления о нарушении формализации
                    if(doc_type != EDocType.DOC_TYPE_TK_KVIT //не генерируем извещение о нарушении в случае получения ТКВИТ
                        && doc2kvit_tag != null ) //и если тег определился
                    {
                        // For ИЭС receipts with a resolved tag, the active notifiers of the
                        // matching error type for that tag are called. This branch does not test
                        // result_proc2 and hands the result to try_send_notify.
                        RCSmtpNoterConfig notif_set = new RCLocalDbConfig(db_con).get_current_smtp_noter_config();
                        RCfData f_data_t = context.get_f_data();
                        RCNotifyType notif_t = RCNotifyType.NOTIFY_TYPE_NO_VALUE;
                        if(doc_type == EDocType.DOC_TYPE_KLICO_IES1) notif_t = RCNotifyType.NOTIFY_TYPE_ERR_IES1;
                        if(doc_type == EDocType.DOC_TYPE_KLICO_IES2) notif_t = RCNotifyType.NOTIFY_TYPE_ERR_IES2;
                        List<RCNotify> notif_list = null;
                        // get_active_notificators fills notif_list for the given type and tag;
                        // each entry is cast to the class that matches notif_t.
                        f_data_t.get_active_notificators(out notif_list, notif_t, doc2kvit_tag);
                        for (int i = 0; i < notif_list.Count; i++)
                        {
                            if (notif_t == RCNotifyType.NOTIFY_TYPE_ERR_IES1)
                            {
                                (notif_list[i] as RCNotifyErrIES1).try_send_notify(context,  doc2kvit_tag, notif_set, 
                                  short_doc_req2, doc_otch_date, result_proc2, body_long2, body_short2);

                            }
                            if (notif_t == RCNotifyType.NOTIFY_TYPE_ERR_IES2)
                            {
                                (notif_list[i] as RCNotifyErrIES2).try_send_notify(context,  doc2kvit_tag, notif_set, 
                                    short_doc_req2, doc_otch_date, result_proc2, body_long2, body_short2);
                            }
                        }
                    }
                    else if(doc_type == EDocType.DOC_TYPE_TK_KVIT && ( result_proc2 &  512u) > 0)
                    {//если пришел ТКВИТ и ошибка существенная - выводим уведомления
                        //сделаем так - берем список всех найденных документов и извещаем для каждого
                        RCSmtpNoterConfig notif_set = new RCLocalDbConfig(db_con).get_current_smtp_noter_config();
                        // A ТКвит with bit 512 notifies through the ИЭС1 error notifiers once for
                        // each tag/date pair collected from the GUID lookups, passing each pair's
                        // own date.
                        RCfData f_data_t = context.get_f_data();
                        for(int i = 0; i < doc2kvit_list.Count; i++)
                        {
                            List<RCNotify> notif_list = null;
                            f_data_t.get_active_notificators(out notif_list, RCNotifyType.NOTIFY_TYPE_ERR_IES1, doc2kvit_list[i].Item1);
                            for (int j = 0; j < notif_list.Count; j++)
                            {
                                (notif_list[j] as RCNotifyErrIES1).try_send_notify(context,  doc2kvit_list[i].Item1, notif_set,
                                short_doc_req2, doc2kvit_list[i].Item2, result_proc2, body_long2, body_short2);
                            }
                        }
                    }   
                    //--
                    db_con.get_seq_and_incr("files_state_seq");
                    // Deletion follows the field set in the constructor. With file backup on,
                    // f_recvr makes a safe delete; otherwise the file is deleted directly, and a
                    // deletion event is logged in both cases.
                    if (flag_in_files_removed)
                    {
                        if (context.get_rule_use_file_backup()) 
                        {
                            f_recvr.make_safe_delete(f_names[file_count]);
                        }
                        else
                        {
                            File.Delete(f_names[file_count]);
                        }
                        REventFileDel ve2 = new REventFileDel(f_names[file_count], context);
                        ve2.set_tag_form_id(doc2kvit_tag_id);
                        ve2.log();
                    }                    
                    //--сделаем запись о результатах обработки файла
                    //неплохо? - нет - так как из http запроса мы отсылаем содержимое файла, 
                    //то нам необходимо использовать не sucefully_saved_fpath, а f_names[file_count]
                    s_proc.add_result_stat(f_names[file_count]);
                }
            }
            catch(SystemException e)
            {
                // Any SystemException from database or file work ends the whole loop, so the
                // remaining files are not processed. The message is passed to f_recvr and recorded
                // as the rule result.
                new RexBaseException(e);
                ret_b = false;
                //чтобы на входном документе не стоял статус, что загружен - делаем бекап
                f_recvr.set_input_rule_files_reason_text(e.Message);
                context.set_last_rule_end_res(RCWorkContext.ELastRuleEndRes.LAST_RULE_RES_WAS_ERROR, e.Message);
            }
        }
        else
        {
            // An empty file list returns false with the no-new-operation result while the field is
            // true, which the constructor sets; the override is not consulted here.
            if (flag_may_block_process)
            {
                ret_b = false;
                context.set_last_rule_end_res(RCWorkContext.ELastRuleEndRes.LAST_RULE_RES_NO_NEW_OP, "");
            }
            else
            {
                ret_b = true;
            }
        }
        //--посылаем запрос на флеш лога, чтобы вывести его на экран
        s_proc.end_op();
        //--
        return ret_b;
    }
}   
}
