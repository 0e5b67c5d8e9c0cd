/*
 * Signs each file of an input list with the key of the contact named by the second argument and
 * writes the results to names built from the result mask. The same contact code is looked up as a
 * crypto contact, a w contact and an s contact, and which lookups succeed decides the signing
 * path. In detached mode an output name gets a .sig extension unless it already has one. Where the
 * extension was added, the input is copied next to the signature and passed on along with it.
 * detached_mode is edited on the form, copied by create_copy, and written and read back through
 * XML. try_run resets and resolves the string processor first and calls end_op on every exit.
 */
using System;
using System.Xml;
using System.IO;
using System.Data.SqlClient;
using System.Windows.Forms;

namespace ixvobex
{
    //FSign - подписание одного или нескольких файлов ключом абонента
    class RCRuleOperationFSign : RCRuleOperationBase
    {



        /// <summary>
        /// Selects detached signing in try_run. It is stored in XML under the element
        /// attached_mode, and load_from_xml reads that same element, so the two element names must
        /// change together.
        /// </summary>
        public bool detached_mode;



        /// <summary>
        /// Declares two inputs, a file list by mask and a single signing contact, plus a result
        /// descriptor whose name list is built one entry per input. Both flags start true and
        /// detached_mode starts false.
        /// </summary>
        public RCRuleOperationFSign()
        {
            op_name_idx = 1;
            op_info =
            "FSign (Сигнатура,Верба)\r\n" +
            " - подписывание одного или нескольких файлов\r\n" +
            "Входные параметры:\r\n" +
            " параметр 1 - список файлов.\r\n" +
            "    Тип:Файловый, список.\r\n" +
            " параметр 2 - ключ подписи.\r\n" +
            "    Тип:контакт.\r\n" +
            "Результат:\r\n" +
            "    Тип:Файловый, список.\r\n" +
            "  путь назначения. задаётся\r\n" +
            "  через <RES_NAME>,<RES_EXT>";

            input_params = new RCOpArgDescriptor[2];

            input_params[0] = new RCOpArgDescriptor();
            input_params[0].arg_info = "входной список файлов. (маска)";
            input_params[0].arg_name = "Входной список файлов";
            input_params[0].arg_type = RCOpArgType.OP_ARG_TYPE_FILE;
            input_params[0].is_file_type = true;
            input_params[0].is_list = true;

            input_params[1] = new RCOpArgDescriptor();
            input_params[1].arg_info = "абонент, ключем которого происходит подпись.";
            input_params[1].arg_name = "ключ подписи";
            input_params[1].arg_type = RCOpArgType.OP_ARG_TYPE_AB_SIGN;
            input_params[1].is_file_type = false;
            input_params[1].is_list = false;

            result = new RCOpArgDescriptor();
            result.arg_info = "имя подписанного файла (не должно совпадать с входным!)";
            result.arg_name = "маска имени подписанного файла";
            result.arg_type = RCOpArgType.OP_ARG_TYPE_FILE;
            result.is_list = true;

            flag_in_files_removed = true;
            flag_may_block_process = true;
        } //public RCRuleOperationFSign()


        /// <summary>
        /// Returns false whatever flag_may_block_process holds.
        /// </summary>
        public override bool is_RO_flag_may_block_process()
        {
            return false;
        } //public override bool is_RO_flag_may_block_process()


        /// <summary>
        /// Returns false whatever flag_in_files_removed holds.
        /// </summary>
        public override bool is_RO_flag_in_files_removed()
        {
            return false;
        } //public override bool is_RO_flag_in_files_removed()


        public override RCRuleOperationBase create_copy()
        {
            RCRuleOperationFSign copy_op = new RCRuleOperationFSign();
            copy_op.copy_base_class_params_from(this);
            // detached_mode lives only in this class, so it has to be copied here on top of the
            // base-class settings.
            copy_op.detached_mode = this.detached_mode;
            
            return copy_op;
        } //public override RCRuleOperationBase create_copy()


        /// <summary>
        /// Slot numbers tie controls to saved values: the file list is slot 1, the contact slot 2
        /// and the detached checkbox slot 6. save_from_controls_childs reads the checkbox back from
        /// the same slot.
        /// </summary>
        public override void init_controls(CFormRuleOpEdit op_form)
        {
            op_form.Text = get_sdt_form_capture(op_form.op_n_pos);
            op_form.init_base_geometry(0);
            op_form.fill_extra_params_panel();

            op_form.fill_input_agr_ctrl(
               this.input_params[0],
               1, false,
               false, false, null, null);

            op_form.fill_input_agr_ctrl(
               this.input_params[1],
               2, false,
               true, false, null, null);

            op_form.fill_input_cb(6, "создавать открепленную подпись", this.detached_mode, true);

            op_form.fill_result_panel(this.result);
        } //public override void init_controls(CFormRuleOpEdit op_form)


        /// <summary>
        /// Only the checkbox value is saved here; the func, database and rule arguments are not
        /// used.
        /// </summary>
        public override bool save_from_controls_childs(CFormRuleOpEdit op_form,
        byte func1,
        byte func2,
        byte func3,
        PsDb db_conn,
        RCRule p_rule)
        {
            op_form.get_input_cb(6, ref this.detached_mode);

            return true;
        } //public override bool save_from_controls_childs()


        /// <summary>
        /// Writes the two flags, the detached setting and each argument descriptor as XML inside an
        /// element named after the runtime type. Booleans go through ToString, so they appear as
        /// True or False, which is the text load_from_xml compares against. Input descriptors are
        /// written in array order, and load_from_xml rebuilds the array in that same order.
        /// </summary>
        public override string pack_to_xml(bool hash_mode = false)
        {
            string rval = "";
            rval = "<" + get_real_type_name() + ">\r\n";

            rval += "<flag_in_files_removed>" +
            this.flag_in_files_removed.ToString() +
            "</flag_in_files_removed>\r\n";

            rval += "<flag_may_block_process>" +
             this.flag_may_block_process.ToString() +
             "</flag_may_block_process>\r\n";

            rval += "<attached_mode>" +
            this.detached_mode.ToString() +
            "</attached_mode>\r\n";

            if (this.input_params != null)
            {
                for (int i = 0; i < input_params.Length; i++)
                {
                    rval += this.input_params[i].pack_to_xml("input_params", hash_mode);
                    rval += "\r\n";
                } //for(int i=0; i<input_params.Length; i++)
            } // if(this.input_params!=null)

            //--
            if (this.result != null)
            {
                rval += this.result.pack_to_xml("result", hash_mode);
                rval += "\r\n";
            } //if(this.result!=null)

            rval += "</" + get_real_type_name() + ">\r\n";

            return rval;
        } //public override string pack_to_xml()


        /// <summary>
        /// Clears the result, the detached setting and the input list first, so any element missing
        /// from the XML leaves them null or false. The two flags are not reset and keep their
        /// current values when absent. Blank input, or a document without the type element, returns
        /// with those three fields cleared.
        /// </summary>
        public override void load_from_xml(string xml_str)
        {
            this.result = null;
            this.detached_mode = false;
            this.input_params = null;       

            if (xml_str.Trim() == "")
            {
                return;
            }

            XmlDocument xdoc = new XmlDocument();
             StringReader sr  = new StringReader(xml_str); xdoc.Load(sr);

            // Indexing a node list that has no match yields null, which the check below catches.
            XmlNode root_node = xdoc.GetElementsByTagName(get_real_type_name())[0];

            if (root_node == null)
            {
                return;
            }

            XmlElement parent_node = null;
            for (int i = 0; i < root_node.ChildNodes.Count; i++)
            {
                // Each direct child is cast to XmlElement, so the root is expected to contain only
                // elements.
                parent_node = (XmlElement)root_node.ChildNodes[i];

                if (parent_node.Name == "flag_in_files_removed")
                {
                    // Only the exact text True turns a value on; anything else, lowercase true
                    // included, reads as false.
                    flag_in_files_removed = parent_node.InnerText == "True" ? true : false;
                }

                if (parent_node.Name == "flag_may_block_process")
                {
                    flag_may_block_process = parent_node.InnerText == "True" ? true : false;
                }

                if (parent_node.Name == "attached_mode")
                {
                    detached_mode = parent_node.InnerText == "True" ? true : false;
                }

                // Descriptor elements are told apart by their field_name attribute: an
                // input_params entry is appended, while a result entry replaces the result.
                if (parent_node.Name == "RCOpArgDescriptor")
                {
                    if (parent_node.GetAttribute("field_name") == "input_params")
                    {
                        RCOpArgDescriptor new_arg = null;
                        new_arg = new RCOpArgDescriptor(parent_node.OuterXml);

                        if (this.input_params == null)
                        {
                            this.input_params = new RCOpArgDescriptor[1];
                            this.input_params[0] = new_arg;
                        }
                        else
                        {
                            // Grows the array by one and copies the old entries, so descriptors
                            // keep the order they had in the XML.
                            RCOpArgDescriptor[] tmp_arr =
                            new RCOpArgDescriptor[this.input_params.Length + 1];

                            for (int k = 0; k < this.input_params.Length; k++)
                            {
                                tmp_arr[k] = this.input_params[k];
                            } //for k

                            tmp_arr[this.input_params.Length] = new_arg;
                            this.input_params = tmp_arr;
                        } //else
                    } //if(parent_node.GetAttribute("field_name")=="input_params")


                    if (parent_node.GetAttribute("field_name") == "result")
                    {
                        this.result = new RCOpArgDescriptor(parent_node.OuterXml);
                    }
                } //if(parent_node.Name=="RCOpArgDescriptor" )              
            } //for
        } //load_from_xml()


        /// <summary>
        /// Signs each input into its matching result name. An empty input list gives false with the
        /// no-new-operations result when the process may block, and true otherwise. A per-file
        /// failure is skipped under file backup and otherwise stops the loop. A thrown
        /// SystemException, including the length mismatch below, ends the run with an error result.
        /// </summary>
        public override bool try_run(RCWorkContext context,RCStrProcessor s_proc,
        RCFileRecoverer f_recvr,bool is_background_mode)
        {

            bool rval = false;

            //не забываем сбросить состояние перед новым запуском (нельзя его делать в конструкторе  -
            //ведь на одно и то же правило может быть несколько экземпляров класса 
            s_proc.reset_for_new_op();
            s_proc.fill_input_runtime_values(this.input_params,
                get_op_name(), this.flag_in_files_removed,
                this.flag_may_block_process, f_recvr,null,null,null);

            string[] in_files = null;
            input_params[0].get_rt_values(out in_files);

            if (in_files == null || in_files.Length <= 0)
            {
                if (this.flag_may_block_process == true)
                {
                    rval = false;
                    //считаем, что в этом случае при проверке новых op скрипт не есть успешно завершеным
                    context.set_last_rule_end_res(
                        RCWorkContext.ELastRuleEndRes.LAST_RULE_RES_NO_NEW_OP, "");
                }
                else
                {
                    rval = true;
                } //else

                s_proc.end_op();
                return rval;
            } //if(in_files==null || in_files.Length<=0)

            try
            {
                context.inc_succ_op_count();

                // а если по каким-то причинам операция excepted, то они окажутся у следующего удачного op
                context.flush_virtual_events();

                string[] res_files = null;

                // Builds one result name per input from the result mask. The loop below indexes
                // both lists together, which the length check enforces.
                s_proc.fill_res_value(this.result, RCStrProcessor.EnStrProcType.STR_PROC_TYPE_N_ON_N,
                0, null, false);

                result.get_rt_values(out res_files);

                if (in_files.Length != res_files.Length)
                {
                    throw new SystemException("Внутрення ошибка выполнения правила");
                } //if

                rval = true;
                string att_file_full = "", cur_in_file = "";
                for (int i = 0; i < res_files.Length; i++)
                {
                    // Each lookup uses the same contact code. Configuration is cached for
                    // curr_wcontact, or for curr_scontact only when no w contact exists, so s_conf
                    // can be set only in that case.
                    RCfData f_data = context.get_f_data();
                    RCWerbaContact curr_wcontact = null;
                    RCSignaContact curr_scontact = null;
                    RCSignaConf s_conf = null;
                    RCCryptoContact curr_ccontact = null;
                    curr_ccontact = f_data.get_crypto_contact_by_strcode(
                    this.input_params[1].get_filled_text());

                    curr_wcontact = f_data.get_wcontact_by_strcode(
                    this.input_params[1].get_filled_text());
                    curr_scontact = f_data.get_scontact_by_strcode(
                    this.input_params[1].get_filled_text());

                    if (curr_wcontact != null)
                    {
                        curr_wcontact.cache_w_conf(f_data);
                    }
                    else if (curr_scontact != null)
                    {
                        curr_scontact.cache_s_conf(f_data);
                        s_conf = curr_scontact.get_s_conf_ptr();
                    }

                    if (curr_ccontact != null)
                    {
                        curr_ccontact.cache_s_conf(f_data);
                    }

                    string err_txt = "";
                    string att_file_without_sgn = "";
                    // Branch order picks the key: s_conf first, then curr_wcontact, then
                    // curr_ccontact. A code that is also found as a crypto contact is therefore
                    // signed through one of the first two when either applies.
                    if (s_conf != null)
                    {
                        //...................................................
                        RCSignaContext sig_context = new RCSignaContext();
                        if (detached_mode == true)
                        {

                            cur_in_file = in_files[i];
                            string tmp_ext = Path.GetExtension(in_files[i]).ToLower();
                            // если файл уже имеет формат *.sign то проводить подпись не имеет смысла
                            if (tmp_ext == ".sign" || tmp_ext == ".sig")
                            {
                                // The skip leaves rval true and bypasses the event, the deletion
                                // and the result list, so the file is neither removed nor passed
                                // on.
                                rval = true;
                                continue;
                            } //if(tmp_ext==".sign" || tmp_ext==".sig")
                            string att_file = res_files[i];

                            tmp_ext = Path.GetExtension(res_files[i]).ToLower();
                            bool short_ext_flag = false;
                            // Example: the result name a.txt becomes a.txt.sig, while a.sig stays
                            // as it is and triggers no copy below.
                            if (tmp_ext != ".sign" && tmp_ext != ".sig")
                            {
                                short_ext_flag = true;
                                att_file = att_file + ".sig";
                            }

                            res_files[i] = att_file;

                            att_file_full = att_file;

                            // An output left over from an earlier run is deleted before signing.
                            if (File.Exists(att_file) == true)
                            {
                                File.Delete(att_file);
                            }

                            rval = sig_context.sign_file_proxy(out err_txt, in_files[i], res_files[i],
                            s_conf,
                            detached_mode);

                            // Where .sig was added, stripping the last extension gives back the
                            // data name, a.txt in the example. The input is copied there unless it
                            // already is that file, and att_file_without_sgn adds the copy to the
                            // result list below.
                            if (short_ext_flag == true)
                            {
                                int ch_i = att_file.LastIndexOf('.');
                                cur_in_file = att_file.Substring(0, ch_i);
                                att_file_without_sgn = cur_in_file;

                                if (in_files[i] != cur_in_file)
                                {
                                    File.Copy(in_files[i], cur_in_file, true);
                                }
                            } //if(short_ext_flag==true)

                        }
                        else
                        {
                            // Without detached mode the result name is used as built.
                            rval = sig_context.sign_file_proxy(out err_txt, in_files[i], res_files[i],
                            s_conf,
                            detached_mode);
                        }
                        //...................................................
                    } //if(s_conf!=null)
                    else if (curr_wcontact != null)
                    {
                        // This path signs in one call and reports through err_txt; detached_mode
                        // is not passed to it.
                        WerbaContext w_context = new WerbaContext();
                        rval = w_context.sign_file(in_files[i], res_files[i],
                        curr_wcontact,
                        out err_txt);
                    }
                    else if(curr_ccontact!=null)
                    {
                        string tmp_ext = Path.GetExtension(in_files[i]).ToLower();
                        // если файл уже имеет формат *.sign то проводить подпись не имеет смысла
                        if (tmp_ext == ".sign" || tmp_ext == ".sig")
                        {
                            rval = true;
                            continue;
                        } //if(tmp_ext==".sign" || tmp_ext==".sig")

                        //подпись и шифрование файлов нулевой длины не производится.
                        //Можно не обращать внимания
                        FileInfo if_check = new FileInfo(in_files[i]);
                        // A zero-length input is skipped with an error event only when the rule
                        // uses file backup; without backup it goes on to signing.
                        if (if_check.Length == 0 && context.get_rule_use_file_backup() == true)
                        {
                            new REventRuleFileError(f_recvr, context,
                                "Размер файла не должен быть равен 0!", in_files[i]).log();
                            rval = true;
                            continue;
                        } //if

                        string res_f = res_files[i];
                        if (this.detached_mode == true)
                        {
                            cur_in_file = in_files[i];

                            tmp_ext = Path.GetExtension(res_files[i]).ToLower();
                            //подписать можно только в режиме открепления файла - т.е.
                            //основной файл остается без изменений(кроме доп.сообщения) -
                            //не лишним будет всетаки поставить доп.расширение для определения
                            //что файл был подписан
                            if (tmp_ext != ".sign" && tmp_ext != ".sig")
                            {
                                res_f = res_f + ".sig";
                            } //if(tmp_ext!=".sign" && tmp_ext!=".sig")

                            res_files[i] = res_f;

                            att_file_full = res_f;

                            if (File.Exists(res_f) == true)
                            {
                                File.Delete(res_f);
                            }

                            // res_f is passed by reference, so the stripping and copy that follow
                            // use the name the signer finally wrote. The true argument asks for
                            // detached output in this branch.
                            RCCryptoContext.SignFile(in_files[i],
                            curr_ccontact,
                            true,
                            ref res_f,
                            curr_ccontact.get_sign_mode());


                            // Cuts the last extension from the final signature name to get the
                            // data file name beside it. Unlike the s_conf branch, this also
                            // happens when the result name already ended in .sig, so b.sig gives
                            // b.
                            int ch_i = res_f.LastIndexOf('.');
                            cur_in_file = res_f.Substring(0, ch_i);
                            att_file_without_sgn = cur_in_file;

                            //!!! без extra copy(данная процедура не заточена под шифрованное сообщение !!!)
                            if (in_files[i] != cur_in_file)
                            {
                                File.Copy(in_files[i], cur_in_file, true);
                            } //if(in_files[i]!=cur_in_file)

                        } //if(detached_mode==true)
                        else
                        {
                            // res_files[i] goes by reference, so any change the signer makes to
                            // the output name is what gets logged and passed on.
                            RCCryptoContext.SignFile(in_files[i],
                            curr_ccontact,
                            this.detached_mode,
                            ref res_files[i],
                            curr_ccontact.get_sign_mode());
                        } //else (this.detached_mode==true)
                    } //else if(curr_ccontact!=null)
                    else
                    {
                        // No contact of any kind matched the code; this is handled as a per-file
                        // failure below.
                        rval = false;
                        err_txt = "Ключ подписи не найден";
                    }

                    if (rval == false)
                    {
                        // A failure is logged against the input. Under file backup the file is
                        // skipped and left in place; otherwise the loop stops with an error end
                        // result.
                        new REventRuleFileError(f_recvr, context, err_txt, in_files[i]).log();

                        if (context.get_rule_use_file_backup() == true)
                        {
                            rval = true; //операция была просто пропущена
                            continue;
                        }
                        else
                        {
                            context.set_last_rule_end_res(
                                RCWorkContext.ELastRuleEndRes.LAST_RULE_RES_WAS_ERROR, err_txt);
                            break;
                        }
                    } //if(rval==false)

                    // The operation event carries the detached signature path when one has been
                    // set.
                    REventOp new_op = new REventOp(context, this, REventOp.EOpEvenType.Op1on1);
                    if(att_file_full!="")
                    {
                        new_op.set_out_fname(att_file_full);
                    } //if(att_file_full!="")
                    new_op.set_step_num(i);
                    new_op.log();

                    // The input is removed only after its signature was written: through the
                    // recoverer under file backup, otherwise directly, with a deletion event
                    // either way.
                    if (this.flag_in_files_removed == true)
                    {
                        if (context.get_rule_use_file_backup() == true)
                        {
                            f_recvr.make_safe_delete(in_files[i]);
                        }
                        else
                        {
                            File.Delete(in_files[i]);
                        }

                        new REventFileDel(in_files[i], context).log();
                    } //if(this.flag_in_files_removed==true)

                    // перезаписываем выходной список, чтобы другие операции браили обновленные 
                    // данные(в первую очередь это касается FPhraseRepl)
                    s_proc.add_result_stat(res_files[i]);
                    // In detached mode the copied data file is listed as well, so a following
                    // operation gets both the signature and its data file.
                    if (att_file_without_sgn != "")
                    {
                        s_proc.add_result_stat(att_file_without_sgn);
                    }
                } //for
            } //operation try
            catch (SystemException se)
            {
                // The exception is wrapped but not rethrown; the failure shows only in the false
                // return, the recoverer's reason text and the context's end result.
                RexBaseException rexc = new RexBaseException(se);

                rval = false;
                f_recvr.set_input_rule_files_reason_text(se.Message);
                context.set_last_rule_end_res(RCWorkContext.ELastRuleEndRes.LAST_RULE_RES_WAS_ERROR,
                    se.Message);
            } //catch (SystemException se)

            // end_op closes the operation after both success and a caught failure.
            s_proc.end_op();
            return rval;
        } //public bool try_run()
    } //class RCRuleOperationFSign : RCRuleOperationBase
} //namespace ixvobex
