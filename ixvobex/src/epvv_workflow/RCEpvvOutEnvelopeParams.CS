using ICSharpCode.SharpZipLib.Zip;
using ICSharpCode.SharpZipLib.Zip.Compression;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using ixvobex;


namespace epvv_workflow
{
    //------------------------------------------------------------------
    public class RCEpvvOutEnvelopeParams
    {
        public const string CRT_NON_SEL_STR = "<не использовать>";
        public const string xml_class_name = "RCEpvvOutEnvelopeParams";
        protected string zip1_out_res = "";
        protected string sign_out_res = "";
        protected string zip3_out_res = "";
        protected string enc_out_res = "";
        protected string enc_alg_str = "";
        protected List<string> sign_str_codes = new List<string>();
        protected List<string> enc_str_codes = new List<string>();
        /// /////////////////////////////////////////////////////////////////////
        public RCEpvvOutEnvelopeParams()
        {
            return;
        }
        /// /////////////////////////////////////////////////////////////////////
        public RCEpvvOutEnvelopeParams(RCEpvvOutEnvelopeParams _other)
        {
            this.zip1_out_res = _other.zip1_out_res;
            this.sign_out_res = _other.sign_out_res;
            this.zip3_out_res = _other.zip3_out_res;
            this.enc_out_res = _other.enc_out_res;
            this.enc_alg_str = _other.enc_alg_str;
            this.sign_str_codes = new List<string>();
            this.enc_str_codes = new List<string>();
            for (int crt_i = 0; crt_i < _other.sign_str_codes.Count; crt_i++)
            {
                this.sign_str_codes.Add(_other.sign_str_codes[crt_i]);
            }
            for (int crt_i = 0; crt_i < _other.enc_str_codes.Count; crt_i++)
            {
                this.enc_str_codes.Add(_other.enc_str_codes[crt_i]);
            }
        }
        /// /////////////////////////////////////////////////////////////////////

        //конструктор из xml-документа
        public RCEpvvOutEnvelopeParams(string _xml_str)
        {
            if (_xml_str == "") return;

            // формируем DOM из строки с xml-описанием параметров конверта
            XmlDocument dom_doc = new XmlDocument();
            StringReader strm_reader = new StringReader(_xml_str);
            dom_doc.Load(strm_reader);

            // получаем xml-ноду из которой будет десериализовываться объект
            XmlNode dom_node = dom_doc.GetElementsByTagName(xml_class_name)[0];
            if (dom_node == null) return;
            // параметры
            for (int dom_i = 0; dom_i < dom_node.ChildNodes.Count; dom_i++)
            {
                XmlElement node_child = (XmlElement)dom_node.ChildNodes[dom_i];
                string st_obj_val = node_child.InnerText.Trim();
                if (node_child.Name == "zip1_out_res")
                {
                    zip1_out_res = st_obj_val;
                }
                if (node_child.Name == "zip3_out_res")
                {
                    zip3_out_res = st_obj_val;
                }
                if (node_child.Name == "sign_out_res")
                {
                    sign_out_res = st_obj_val;
                }
                if (node_child.Name == "enc_out_res")
                {
                    enc_out_res = st_obj_val;
                }
                if (node_child.Name == "enc_alg_str")
                {
                    enc_alg_str = st_obj_val;
                }
                if (node_child.Name == "sign_str_codes")
                {
                    sign_str_codes.Add(st_obj_val);
                }
                if (node_child.Name == "enc_str_codes")
                {
                    enc_str_codes.Add(st_obj_val);
                }
            }
        }
        /// /////////////////////////////////////////////////////////////////////
        public string get_xml()
        {
            string ret_xml = "<" + xml_class_name + ">\r\n ";
            if (zip1_out_res != "")
            {
                ret_xml += xml_utils.form_child_elem_value("zip1_out_res", zip1_out_res);
            }
            if (zip3_out_res != "")
            {
                ret_xml += xml_utils.form_child_elem_value("zip3_out_res", zip3_out_res);
            }
            if (sign_out_res != "")
            {
                ret_xml += xml_utils.form_child_elem_value("sign_out_res", sign_out_res);
            }
            if (enc_out_res != "")
            {
                ret_xml += xml_utils.form_child_elem_value("enc_out_res", enc_out_res);
            }
            if (enc_alg_str != "")
            {
                ret_xml += xml_utils.form_child_elem_value("enc_alg_str", enc_alg_str);
            }
            for (int crt_i = 0; crt_i < sign_str_codes.Count; crt_i++)
            {
                ret_xml += xml_utils.form_child_elem_value("sign_str_codes", sign_str_codes[crt_i]);
            }
            for (int crt_i = 0; crt_i < enc_str_codes.Count; crt_i++)
            {
                ret_xml += xml_utils.form_child_elem_value("enc_str_codes", enc_str_codes[crt_i]);
            }
            ret_xml += "</" + xml_class_name + ">\r\n";
            return ret_xml;
        }
        /// /////////////////////////////////////////////////////////////////////
        public string get_short_str_info()
        {
            string ret_st = "";
            if (zip1_out_res != "")
            {
                ret_st += "Zip-архив";
            }
            if (sign_out_res != "")
            {
                if (ret_st != "") ret_st += "+";
                ret_st += "Подпись УКЭП";
            }
            if (zip3_out_res != "")
            {
                if (ret_st != "") ret_st += "+";
                ret_st += "Zip-архив";
                if (zip1_out_res != "") ret_st += "(2)";
            }
            if (enc_out_res != "")
            {
                if (ret_st != "") ret_st += "+";
                ret_st += "Шифрование";
            }
            if (ret_st == "")
            {
                ret_st += "Файлы ЭС в исходном виде (этапы упаковки не применяются)";
            }
            return ret_st;
        }
        /// /////////////////////////////////////////////////////////////////////

        public string get_zip1_out_res_file_mask(bool get_default_val = false)
        {
            if (get_default_val)
            {
                return "<RES_NAME>.zip";
            }
            else
            {
                return zip1_out_res;
            }
        }

        public string get_sign_out_res_file_mask(bool get_default_val = false)
        {
            if (get_default_val)
            {
                return "<RES_NAME>.<RES_EXT>.<CRT_NUM>.sig";
            }
            else
            {
                return sign_out_res;
            }
        }

        public string get_zip3_out_res_file_mask(bool get_default_val = false)
        {
            if (get_default_val)
            {
                return "tp_<RES_NAME>.zip";
            }
            else
            {
                return zip3_out_res;
            }
        }
        public string get_enc_out_res_file_mask(bool get_default_val = false)
        {
            if (get_default_val)
            {
                return "<RES_NAME>.<RES_EXT>.enc";
            }
            else
            {
                return enc_out_res;
            }
        }
        /// /////////////////////////////////////////////////////////////////////
        /// <summary>
        /// возвращает код сертификата для подписания
        /// </summary>
        public string get_sign_str_code(int crt_num)
        {
            if (crt_num < 1) return "";
            if (crt_num <= sign_str_codes.Count)
            {
                return sign_str_codes[crt_num - 1];
            }
            return "";
        }
        /// /////////////////////////////////////////////////////////////////////
        /// <summary>
        /// возвращает код сертификата для шифрования
        /// </summary>
        public string get_crypt_str_code(int crt_num)
        {
            if (crt_num < 1) return "";
            if (crt_num <= enc_str_codes.Count)
            {
                return enc_str_codes[crt_num - 1];
            }
            return "";
        }
        /// /////////////////////////////////////////////////////////////////////
        /// <summary>
        /// возвращает алгоритм шифрования
        /// </summary>
        public string get_crypt_alg()
        {
            return enc_alg_str;
        }
        /// /////////////////////////////////////////////////////////////////////
        public void set_crypt_alg(string st_val)
        {
            enc_alg_str = st_val;
        }
        //------------------------------------------------------------------
        public void set_zip1_out_res_file_mask(string st_val)
        {
            zip1_out_res = st_val;
        }
        //------------------------------------------------------------------
        public void set_zip3_out_res_file_mask(string st_val)
        {
            zip3_out_res = st_val;
        }
        //------------------------------------------------------------------
        public void set_sign_out_res_file_mask(string st_val)
        {
            sign_out_res = st_val;
            if (st_val == "")
            {
                clear_sign_cert_list();
            }
        }
        //------------------------------------------------------------------
        public void set_enc_out_res_file_mask(string st_val)
        {
            enc_out_res = st_val;
            if (st_val == "")
            {
                clear_crypt_cert_list();
                enc_alg_str = "";
            }
        }
        //------------------------------------------------------------------
        public void clear_sign_cert_list()
        {
            sign_str_codes = new List<string>();
        }
        //------------------------------------------------------------------
        public void clear_crypt_cert_list()
        {
            enc_str_codes = new List<string>();
        }
        //------------------------------------------------------------------
        public void set_sign_cert(int crt_num, string cert_code)
        {
            if (crt_num < 1) return;
            if (cert_code == CRT_NON_SEL_STR)
            {
                cert_code = "";
            }
            while (sign_str_codes.Count < crt_num)
            {
                sign_str_codes.Add("");
            }
            sign_str_codes[crt_num - 1] = cert_code;
        }
        //------------------------------------------------------------------
        public void set_crypt_cert(int crt_num, string cert_code)
        {
            if (crt_num < 1) return;
            if (cert_code == CRT_NON_SEL_STR)
            {
                cert_code = "";
            }
            while (enc_str_codes.Count < crt_num)
            {
                enc_str_codes.Add("");
            }
            enc_str_codes[crt_num - 1] = cert_code;
        }
        //------------------------------------------------------------------
        public bool check_is_ok_filled(out string err_msg)
        {
            List<string> crt_code_names = new List<string>();
            err_msg = "";
            if (enc_out_res != "")
            {
                if (enc_out_res.Contains(@"\") || enc_out_res.Contains(@"/"))
                {
                    err_msg = "маска файла шифрования не должна содержать слешей!";
                    return false;
                }
                if (enc_str_codes.Count != 2)
                {
                    err_msg = "Должно быть указано 2 сертификата шифрования!";
                    return false;
                }
                for (int crt_i = 0; crt_i < enc_str_codes.Count; crt_i++)
                {
                    if (enc_str_codes[crt_i] == "" || enc_str_codes[crt_i] == epvv_workflow.RCEpvvOutEnvelopeParams.CRT_NON_SEL_STR)
                    {
                        err_msg = "Не все сертификаты для шифрования - указаны!";
                        return false;
                    }
                    if (crt_i > 0 && crt_code_names.Contains(enc_str_codes[crt_i]))
                    {
                        err_msg = "Среди сертификатов шифрования обнаружено несколько одинаковых!";
                        return false;
                    }
                    crt_code_names.Add(enc_str_codes[crt_i]);
                }
            }
            if (zip1_out_res != "")
            {
                if (zip1_out_res.Contains(@"\") || zip1_out_res.Contains(@"/"))
                {
                    err_msg = "маска файла zip-архива не должна содержать слешей!";
                    return false;
                }
            }
            if (zip3_out_res != "")
            {
                if (zip3_out_res.Contains(@"\") || zip3_out_res.Contains(@"/"))
                {
                    err_msg = "маска файла zip-архива не должна содержать слешей!";
                    return false;
                }
            }
            if (sign_out_res != "")
            {
                crt_code_names.Clear();
                if (sign_out_res.Contains(@"\") || sign_out_res.Contains(@"/"))
                {
                    err_msg = "маска файла подписи не должна содержать слешей!";
                    return false;
                }
                if ((sign_out_res.ToUpper() == "<RES_NAME>") ||
                    (sign_out_res.ToUpper() == "<RES_NAME>.<RES_EXT>"))
                {
                    err_msg = "маска файла подписи не должна совпадать со входным файлом для подписи!";
                    return false;
                }
                if (sign_str_codes.Count == 0)
                {
                    err_msg = "Должен быть хотя бы один сертификат подписи!";
                    return false;
                }
                for (int crt_i = 0; crt_i < sign_str_codes.Count; crt_i++)
                {
                    if (sign_str_codes[crt_i] == "" || sign_str_codes[crt_i] == epvv_workflow.RCEpvvOutEnvelopeParams.CRT_NON_SEL_STR)
                    {
                        err_msg = "Не все сертификаты для подписи - указаны!";
                        return false;
                    }
                    if (crt_i > 0 && crt_code_names.Contains(sign_str_codes[crt_i]))
                    {
                        err_msg = "Среди сертификатов подписи обнаружено несколько одинаковых!";
                        return false;
                    }
                    crt_code_names.Add(sign_str_codes[crt_i]);
                }
                if (sign_str_codes.Count > 1 &&
                    !sign_out_res.Contains("<CRT_NUM>") &&
                    !sign_out_res.Contains("<CRT_NUM_ALW>")
                   )
                {
                    err_msg = "В случае использования нескольких сертификатов - маска файла подписи должна содержать макросы индекса файла подписи!";
                    return false;
                }
            }
            return true;
        }
        //------------------------------------------------------------------
        string make_out_zip_file(List<string> files, out string err_msg, string cache_dir)
        {
            err_msg = "";
            string tmp_res_file = "";
            try
            {
                tmp_res_file = Path.Combine(cache_dir, System.Guid.NewGuid().ToString());
                FileStream fsOut = new FileStream(tmp_res_file, FileMode.Create, FileAccess.Write, FileShare.Read);
                ZipOutputStream outStream = new ZipOutputStream(fsOut);

                for (int i = 0; i < files.Count; i++)
                {
                    byte[] buffer = File.ReadAllBytes(files[i]);
                    ZipEntry entry = new ZipEntry(Path.GetFileName(files[i]));
                    outStream.PutNextEntry(entry);
                    outStream.Write(buffer, 0, buffer.Length);
                    outStream.CloseEntry();
                }
                fsOut.Flush();
                outStream.Close();
            }
            catch (Exception _ex)
            {
                err_msg = "Ошибка упакавки в zip: " + _ex.Message;
                return "";
            }
            return tmp_res_file;
        }
        //------------------------------------------------------------------
        protected bool make_step_enc(List<string> in_params, out string err_msg,
                                     string cache_dir, RCWorkContext wc,
                                     RCTempCashStore cash_store)
        {
            err_msg = "";
            List<string> tmp_buffer_res = new List<string>();
            try
            {
                if (enc_str_codes.Count == 0)
                {
                    throw new Exception(@"Количество сертфикатов шифрования - 0!");
                }
                if (this.enc_out_res == "")
                {
                    throw new Exception(@"Не указан параметр маски зашифрованного файла!");
                }
                if (in_params.Count == 0)
                {
                    throw new Exception(@"make_step_enc - на входе пустой массив in_params");
                }
                ixvobex.RCfData ax_d = wc.get_f_data();
                List<RCCryptoContact> certs = new List<RCCryptoContact>();
                for (int crt_i = 0; crt_i < enc_str_codes.Count; crt_i++)
                {
                    RCCryptoContact crypt_cetr =
                        ax_d.get_crypto_contact_by_strcode(enc_str_codes[crt_i]);
                    if (crypt_cetr != null)
                    {
                        crypt_cetr.cache_s_conf(ax_d);
                    }
                    else
                    {
                        throw new Exception(@"В БД RCollector не найден сертификат с кодом " +
                                            enc_str_codes[crt_i] + @"!");
                    }
                    certs.Add(crypt_cetr);
                }                
                for (int par_i = 0; par_i < in_params.Count; par_i++)
                {
                    if ((Path.GetExtension(in_params[par_i]).ToLower() == ".sign") ||
                        (Path.GetExtension(in_params[par_i]).ToLower() == ".sig"))
                    {
                        tmp_buffer_res.Add(in_params[par_i]);
                    }
                    else
                    {
                        string tmp_crypto_out_file_path = Path.Combine(cache_dir, Guid.NewGuid().ToString());
                        //зашифровываем
                        ixvobex.RCCryptoContext.EncryptFile(in_params[par_i], tmp_crypto_out_file_path, certs,
                                                           ixvobex.RCCryptoContext.get_crypto_alg_oid_by_st(this.enc_alg_str));
                        tmp_buffer_res.Add(tmp_crypto_out_file_path);
                    }
                }
                //переименовываем согласно маске
                for (int i = 0; i < tmp_buffer_res.Count; i++)
                {
                    if (tmp_buffer_res[i] == in_params[i]) continue;
                    //заменяем маски переменных
                    RCRuntimeStore runtime_store = new RCRuntimeStore(Path.GetFileName(in_params[i]), null);
                    string file_name = ixvobex.RCStrProcessor.s_apply_vars_in_mask_cash_store(this.enc_out_res, cash_store, runtime_store, wc);
                    string tmp_crypto_out_file_path_copy = Path.Combine(cache_dir, file_name);
                    File.Copy(tmp_buffer_res[i], tmp_crypto_out_file_path_copy, true);
                    tmp_buffer_res[i] = tmp_crypto_out_file_path_copy;
                }                
                in_params.Clear();
                if(tmp_buffer_res.Count == 0)
                {
                    throw new Exception(@"in_params_final.Count == 0!");
                }
                for (int i = 0; i < tmp_buffer_res.Count; i++)
                {
                    in_params.Add(tmp_buffer_res[i]);
                }
            }
            catch (Exception _ex)
            {
                new REvent(_ex).log();
                err_msg = @"ошибка на этапе шифрования: " + _ex.Message;
                return false;
            }
            return true;
        }
        //------------------------------------------------------------------
        protected bool make_step_ukep(List<string> in_params, out string err_msg, string cache_dir,
                                      RCWorkContext wc, RCTempCashStore cash_store)
        {
            err_msg = "";
            List<string> tmp_buffer_res = new List<string>();
            try
            {
                if (sign_str_codes.Count == 0)
                {
                    throw new Exception(@"Количество сертфикатов подписи - 0!");
                }
                if (this.sign_out_res == "")
                {
                    throw new Exception(@"Не указан параметр маски сохранения файла УКЭП!");
                }
                if (in_params.Count == 0)
                {
                    throw new Exception(@"make_step_ukep - на входе пустой массив in_params");
                }
                //формируем УКЭП
                ixvobex.RCfData ax_d = wc.get_f_data();
                SortedList<string, List<string>> src_and_sig_files = new SortedList<string, List<string>>();
                SortedList<string, int> src_and_sig_crt = new SortedList<string, int>();
                for (int par_i = 0; par_i < in_params.Count; par_i++)
                {
                    string src_file = in_params[par_i];
                    //подписываем все входные файлы, в том числе и файлы УКЭП
                    for (int crt_i = 0; crt_i < sign_str_codes.Count; crt_i++)
                    {
                        RCCryptoContact ukep = ax_d.get_crypto_contact_by_strcode(sign_str_codes[crt_i]);
                        if (ukep != null)
                        {
                            ukep.cache_s_conf(ax_d);
                        }
                        else
                        {
                            throw new Exception(@"В БД RCollector не найден сертификат с кодом " +
                                                this.sign_str_codes[crt_i] + @"!");
                        }
                        string tmp_uep_generated_file_name = Guid.NewGuid().ToString();
                        string tmp_uep_generated_file_path = Path.Combine(cache_dir, tmp_uep_generated_file_name);
                        //формируем подпись
                        ixvobex.RCCryptoContext.SignFile(src_file, ukep, true, ref tmp_uep_generated_file_path,
                                                        ukep.get_sign_mode());
                        if (!src_and_sig_files.ContainsKey(src_file))
                        {
                            src_and_sig_files[src_file] = new List<string>();
                        }
                        src_and_sig_files[src_file].Add(tmp_uep_generated_file_path);
                        src_and_sig_crt[tmp_uep_generated_file_name] = crt_i + 1;
                    }
                }
                for (int i = 0; i < in_params.Count; i++)
                {
                    tmp_buffer_res.Add(in_params[i]);
                    string src_file_name = Path.GetFileName(in_params[i]);
                    List<string> sig_files = src_and_sig_files[in_params[i]];
                    for (int j = 0; j < sig_files.Count; j++)
                    {
                        string sig_file = sig_files[j];
                        int crt_num = src_and_sig_crt[Path.GetFileName(sig_file)];
                        //заменяем маски переменных
                        RCRuntimeStore runtime_store = new RCRuntimeStore(src_file_name, null);
                        runtime_store.set_crt_num(crt_num, sign_str_codes.Count);
                        string file_name = ixvobex.RCStrProcessor.s_apply_vars_in_mask_cash_store(this.sign_out_res, cash_store, runtime_store, wc);
                        string tmp_uep_generated_file_path_copy = Path.Combine(cache_dir, file_name);
                        File.Copy(sig_file, tmp_uep_generated_file_path_copy, true);
                        tmp_buffer_res.Add(tmp_uep_generated_file_path_copy);
                    }
                }
                if (tmp_buffer_res.Count == 0)
                {
                    throw new Exception(@"in_params_final.Count == 0!");
                }
                in_params.Clear();
                for (int i = 0; i < tmp_buffer_res.Count; i++)
                {
                    in_params.Add(tmp_buffer_res[i]);
                }
            }
            catch (Exception _ex)
            {
                new REvent(_ex).log();
                err_msg = @"ошибка на этапе добавления УКЭП: " + _ex.Message;
                return false;
            }
            return true;
        }
        //------------------------------------------------------------------
        protected bool make_step_zip(string out_param_res_name, List<string> res_files, out string err_msg,
                                     string cache_dir, RCWorkContext wc, RCTempCashStore cash_store)
        {
            err_msg = "";
            string arch_param_date_file = "";
            try
            {
                if (out_param_res_name == "")
                {
                    throw new Exception(@"Не указан параметр маски сохранения файла zip-архива!");
                }
                if (res_files == null || res_files.Count == 0)
                {
                    throw new Exception(@"in_params - пустой!");
                }
                for (int tmp_i = 0; tmp_i < res_files.Count; tmp_i++)
                {
                    if (Path.GetExtension(res_files[tmp_i]).ToLower() == ".xml")
                    {
                        arch_param_date_file = Path.GetFileName(res_files[tmp_i]);
                    }
                }
                if (arch_param_date_file == "")
                {
                    for (int tmp_i = 0; tmp_i < res_files.Count; tmp_i++)
                    {
                        if ((Path.GetExtension(res_files[tmp_i]).ToLower() != ".sig") &&
                            (Path.GetExtension(res_files[tmp_i]).ToLower() != ".sign"))
                        {
                            arch_param_date_file = Path.GetFileName(res_files[tmp_i]);
                        }
                    }
                }
                if (arch_param_date_file == "")
                {
                    for (int tmp_i = 0; tmp_i < res_files.Count; tmp_i++)
                    {
                        arch_param_date_file = Path.GetFileName(res_files[tmp_i]);
                        if (arch_param_date_file != "") break;
                    }
                }
                string tmp_file = make_out_zip_file(res_files, out err_msg, cache_dir);
                if (err_msg != "") return false;

                RCRuntimeStore runtime_store = new RCRuntimeStore(arch_param_date_file, null);

                //заменяем маски переменных
                string file_name = ixvobex.RCStrProcessor.s_apply_vars_in_mask_cash_store(out_param_res_name,
                                                                                         cash_store, runtime_store, wc);
                string tmp_file_res = Path.Combine(cache_dir, file_name);
                File.Copy(tmp_file, tmp_file_res, true);
                for (int tmp_i = 0; tmp_i < res_files.Count; tmp_i++)
                {
                    if (res_files[tmp_i] == tmp_file_res) continue;
                    File.Delete(res_files[tmp_i]);
                }
                res_files.Clear();
                res_files.Add(tmp_file_res);
            }
            catch (Exception _ex)
            {
                new REvent(_ex).log();
                err_msg = @"ошибка на этапе архивации zip: " + _ex.Message;
                return false;
            }
            return true;
        }
        /// /////////////////////////////////////////////////////////////////////
        public bool make_sadd_envelope(RCEpvvSaddOutMsg out_msg,
                                       string cache_dir, string out_msg_dir, string sub_dir_name,
                                       RCWorkContext wc,
                                       out string err_msg, out List<string> out_msg_files)
        {
            out_msg_files = new List<string>();
            err_msg = "";
            //формируем буфер для дальнейшей обработки - копируем файлы, переименовывая файлы формы в form.xml и form.xml.sig
            List<string> in_params_final = out_msg.get_full_file_names_to_send();
            for (int i = 0; i < in_params_final.Count; i++)
            {
                string file_name = Path.GetFileName(in_params_final[i]);
                string ser_ver_name = file_name;
                if (file_name.ToLower().EndsWith(".form.xml")) ser_ver_name = @"form.xml";
                else if (file_name.ToLower().EndsWith(".form.xml.sig")) ser_ver_name = @"form.xml.sig";
                string file_dest = Path.Combine(cache_dir, ser_ver_name);
                File.Copy(in_params_final[i], file_dest, true);
                in_params_final[i] = file_dest;
            }
            RCTempCashStore cash_store = new RCTempCashStore(sub_dir_name, DateTime.Now);
            if ((enc_out_res != "") && out_msg.get_dsp_status())
            {
                //шифровать только те формы которые со статусом ДСП и только в этом случае
                if (!make_step_enc(in_params_final,
                                   out err_msg, cache_dir, wc, cash_store))
                {
                    return false;
                }
            }            
            if (in_params_final.Count == 0)
            {
                err_msg = @"tmp_buffer_res.Count = 0";
                return false;
            }
            for (int i = 0; i < in_params_final.Count; i++)
            {
                string file_name = Path.GetFileName(in_params_final[i]);
                out_msg_files.Add(Path.Combine(out_msg_dir, file_name));
                File.Copy(in_params_final[i], out_msg_files.Last());
            }
            return true;
        }
        /// /////////////////////////////////////////////////////////////////////
        public bool make_msg_envelope(List<string> in_msg_files, string cache_dir, string out_msg_dir,
                                      string sub_dir_name, RCWorkContext wc,
                                      out string err_msg, out List<string> out_msg_files)
        {
            //далее обработку файлов будем производить на буфере, постепенно все преобразовывая
            out_msg_files = new List<string>();
            err_msg = "";

            List<string> in_params_final = new List<string>();
            for (int in_fi = 0; in_fi < in_msg_files.Count; in_fi++)
            {
                in_params_final.Add(in_msg_files[in_fi]);
            }

            RCTempCashStore cash_store = new RCTempCashStore(sub_dir_name, DateTime.Now);

            if ((zip1_out_res != "") && !make_step_zip(zip1_out_res,
                                                       in_params_final,
                                                       out err_msg, cache_dir, wc, cash_store))
            {
                return false;
            }            
            if ((sign_out_res != "") && !make_step_ukep(in_params_final,
                                                        out err_msg, cache_dir, wc, cash_store))
            {
                return false;
            }
            if ((zip3_out_res != "") && !make_step_zip(zip3_out_res,
                                                       in_params_final,
                                                       out err_msg, cache_dir, wc, cash_store))
            {
                return false;
            }
            if ((enc_out_res != "") && !make_step_enc(in_params_final,
                                                      out err_msg, cache_dir, wc, cash_store))
            {
                return false;
            }
            if (in_params_final.Count == 0)
            {
                err_msg = @"tmp_buffer_res.Count = 0";
                return false;
            }
            for (int i = 0; i < in_params_final.Count; i++)
            {
                string file_name = Path.GetFileName(in_params_final[i]);
                out_msg_files.Add(Path.Combine(out_msg_dir, file_name));
                File.Copy(in_params_final[i], out_msg_files.Last());
            }
            return true;
        }
        /// /////////////////////////////////////////////////////////////////////
    }
    //------------------------------------------------------------------
};
