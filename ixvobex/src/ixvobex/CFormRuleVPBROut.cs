/*
 * Lets the user edit the outgoing packaging steps held in an epvv_workflow.RCEpvvOutEnvelopeParams
 * object: an inner zip, up to three signers, an outer zip, and encryption with a sender, a
 * receiver and an algorithm. CFormRuleVPBROut_Load reads the object and turns each non-empty
 * result mask into a checked, visible step, filling the certificate combo boxes through
 * init_cpro_cmb from the global crypto configuration. Each checkbox shows or hides its group box,
 * but only the checked state decides what btnOk_Click writes back. btnOk_Click writes the masks
 * and certificate codes into the same object, validates it with check_is_ok_filled, and closes
 * with DialogResult.OK only when that passes. Every read of TrGlobal.f_data_global here happens
 * while TrGlobal.f_data_global_locker is held.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace ixvobex
{
    public partial class CFormRuleVPBROut : Form
    {
        /// <summary>
        /// Public so the caller can read the edited parameters after the dialog closes; btnOk_Click
        /// writes into it, including on paths that return without closing.
        /// </summary>
        public epvv_workflow.RCEpvvOutEnvelopeParams envelope_params;

        /// <summary>
        /// The parameters are stored first, but nothing reads them until CFormRuleVPBROut_Load runs
        /// when the form is loaded.
        /// </summary>
        public CFormRuleVPBROut( epvv_workflow.RCEpvvOutEnvelopeParams env_params )
        {
            envelope_params = env_params;

            InitializeComponent();
        }

        /// <summary>
        /// The four CheckedChanged handlers only toggle the matching group box; a hidden group box
        /// takes no space in the top-down flow layout, so later steps move up and the auto-sized
        /// form shrinks.
        /// </summary>
        private void cbStep1Zip_CheckedChanged( object sender, EventArgs e )
        {
            if ( cbStep1Zip.Checked )
            {
                gbStep1Zip.Visible = true;
            }
            else
            {
                gbStep1Zip.Visible = false;
            }
        }

        private void cbStep2Sig_CheckedChanged( object sender, EventArgs e )
        {
            if ( cbStep2Sig.Checked )
            {
                gbStep2Sig.Visible = true;
            }
            else
            {
                gbStep2Sig.Visible = false;
            }
        }

        private void cbStep3Zip_CheckedChanged( object sender, EventArgs e )
        {
            if ( cbStep3Zip.Checked )
            {
                gbStep3Zip.Visible = true;
            }
            else
            {
                gbStep3Zip.Visible = false;
            }
        }

        private void cbStep4Enc_CheckedChanged( object sender, EventArgs e )
        {
            if ( cbStep4Enc.Checked )
            {
                gbStep4Enc.Visible = true;
            }
            else
            {
                gbStep4Enc.Visible = false;
            }
        }

        private void CFormRuleVPBROut_Load( object sender, EventArgs e )
        {
            // Handlers are attached before any Text is assigned below, so the initial masks also
            // pass through the highlighting; the signature mask box gets the _crt variant,
            // matching the extra certificate macros that only the signature tip lists.
            edtOutZip1Name.TextChanged += CRSyntHighLite.vpbr_out_res_text_input_changed;
            edtOutZip3Name.TextChanged += CRSyntHighLite.vpbr_out_res_text_input_changed;
            edtOutEncName.TextChanged += CRSyntHighLite.vpbr_out_res_text_input_changed;
            edtOutUkepName.TextChanged += CRSyntHighLite.vpbr_out_res_text_input_changed_crt;

            // zip 1
            if ( envelope_params.get_zip1_out_res_file_mask() != "" )
            {
                cbStep1Zip.Checked = true;
                gbStep1Zip.Visible = true;
                edtOutZip1Name.Text = envelope_params.get_zip1_out_res_file_mask();
            }
            else
            {
                // Assigning Checked raises CheckedChanged only when the value changes, and the
                // designer leaves the checkbox unchecked and the group box visible, so Visible
                // must be set directly here.
                cbStep1Zip.Checked = false;
                gbStep1Zip.Visible = false;
                // The getter called with true fills the box even while the step is off, so
                // checking the step later starts from that text instead of an empty box.
                edtOutZip1Name.Text = envelope_params.get_zip1_out_res_file_mask( true );
            }

            // ЭЦП
            if ( envelope_params.get_sign_out_res_file_mask() != "" )
            {
                cbStep2Sig.Checked = true;
                gbStep2Sig.Visible = true;
                edtOutUkepName.Text = envelope_params.get_sign_out_res_file_mask();

                // Saved certificate codes for slots 1 to 3 preselect the matching contacts; true
                // adds the "<не использовать>" entry so a signer slot can be left empty.
                init_cpro_cmb( cmbUkep1, true, envelope_params.get_sign_str_code( 1 ) );
                init_cpro_cmb( cmbUkep2, true, envelope_params.get_sign_str_code( 2 ) );
                init_cpro_cmb( cmbUkep3, true, envelope_params.get_sign_str_code( 3 ) );
            }
            else
            {
                cbStep2Sig.Checked = false;
                gbStep2Sig.Visible = false;
                edtOutUkepName.Text = envelope_params.get_sign_out_res_file_mask( true );

                init_cpro_cmb( cmbUkep1, true );
                init_cpro_cmb( cmbUkep2, true );
                init_cpro_cmb( cmbUkep3, true );
            }

            // zip 3
            if ( envelope_params.get_zip3_out_res_file_mask() != "" )
            {
                cbStep3Zip.Checked = true;
                gbStep3Zip.Visible = true;
                edtOutZip3Name.Text = envelope_params.get_zip3_out_res_file_mask();
            }
            else
            {
                cbStep3Zip.Checked = false;
                gbStep3Zip.Visible = false;
                edtOutZip3Name.Text = envelope_params.get_zip3_out_res_file_mask( true );
            }

            // шифрование
            List<string> cpro_algs_list = RCCryptoContext.get_avail_crypto_algs();
            // The algorithm list is filled before the branch so it is populated whether or not
            // encryption is enabled; the first algorithm is the default, and a non-empty saved
            // algorithm replaces it further down.
            cmbEncAlg.Items.Clear();
            for ( int i = 0; i < cpro_algs_list.Count; i++ )
            {
                cmbEncAlg.Items.Add( cpro_algs_list[i] );
            }
            cmbEncAlg.Text = cpro_algs_list[0];

            if ( envelope_params.get_enc_out_res_file_mask() != "" )
            {
                cbStep4Enc.Checked = true;
                gbStep4Enc.Visible = true;
                edtOutEncName.Text = envelope_params.get_enc_out_res_file_mask();

                // Encryption combos get no "<не использовать>" entry; slot 1 is the sender and
                // slot 2 the receiver, the same numbering set_crypt_cert uses in btnOk_Click.
                init_cpro_cmb( cmbEncSender, false, envelope_params.get_crypt_str_code( 1 ) );
                init_cpro_cmb( cmbEncReceiver, false, envelope_params.get_crypt_str_code( 2 ) );

                if ( envelope_params.get_crypt_alg() != "" )
                {
                    cmbEncAlg.Text = envelope_params.get_crypt_alg();
                }
            }
            else
            {
                cbStep4Enc.Checked = false;
                gbStep4Enc.Visible = false;
                edtOutEncName.Text = envelope_params.get_enc_out_res_file_mask( true );

                init_cpro_cmb( cmbEncSender, false );
                init_cpro_cmb( cmbEncReceiver, false );
            }
        }

        /// <summary>
        /// Rebuilds a combo box of crypto contacts: the optional "&lt;не использовать&gt;" entry
        /// first, then the display strings each crypto configuration appends via
        /// get_contats_for_cmblist. When crt_str_code resolves to a contact, the box text becomes
        /// that contact's alias built with its configuration name; otherwise, with
        /// allow_no_selected, it shows "&lt;не использовать&gt;". With the default empty code no
        /// contact lookup is made.
        /// </summary>
        protected void init_cpro_cmb( ComboBox cmb_list, bool allow_no_selected, string crt_str_code = "" )
        {
            cmb_list.Items.Clear();
            if ( allow_no_selected )
                cmb_list.Items.Add( "<не использовать>" );

            bool is_selected = false;
            List<string> disp_list = new List<string>();
            // Contacts are gathered into disp_list under the global lock and added to the combo
            // box only after the lock is released, so no control is filled while the lock is held.
            lock ( TrGlobal.f_data_global_locker )
            {
                RCCryptoConf[] crypt_confs_arr_tmp;
                TrGlobal.f_data_global.get_crypto_confs_list( out crypt_confs_arr_tmp );
                for ( int i = 0; i < crypt_confs_arr_tmp.Length; i++ )
                {
                    crypt_confs_arr_tmp[i].get_contats_for_cmblist( disp_list, true );
                }

                if ( crt_str_code != "" )
                {
                    RCCryptoContact contact_tmp = TrGlobal.f_data_global.get_crypto_contact_by_strcode( crt_str_code );
                    if ( contact_tmp != null )
                    {
                        RCCryptoConf conf_tmp = TrGlobal.f_data_global.get_crypto_conf_by_id( contact_tmp.get_parent_conf_id() );
                        // The text is set before the items are added; the designer leaves
                        // DropDownStyle at its default, so Text can hold a value independent of
                        // the item list. btnOk_Click turns this same text back into a contact with
                        // get_crypto_contact_by_alias.
                        cmb_list.Text = contact_tmp.get_alias( conf_tmp.get_name(), true );
                        is_selected = true;
                    }
                }
            }

            for ( int i = 0; i < disp_list.Count; i++ )
            {
                cmb_list.Items.Add( disp_list[i] );
            }

            // Suggestions come from the items just added, so typing part of an alias offers the
            // matching contacts.
            cmb_list.AutoCompleteMode = AutoCompleteMode.SuggestAppend;
            cmb_list.AutoCompleteSource = AutoCompleteSource.ListItems;

            if ( !is_selected && allow_no_selected )
            {
                cmb_list.Text = "<не использовать>";
            }
        }

        private void gbStep1Zip_Enter( object sender, EventArgs e )
        {

        }

        private void btnOk_Click( object sender, EventArgs e )
        {
            string msg_out = "";

            // zip 1
            if ( cbStep1Zip.Checked )
            {
                // An unchecked step is stored as an empty mask, which CFormRuleVPBROut_Load reads
                // back as a disabled step.
                envelope_params.set_zip1_out_res_file_mask( edtOutZip1Name.Text );
            }
            else
            {
                envelope_params.set_zip1_out_res_file_mask( "" );
            }

            // zip 3
            if ( cbStep3Zip.Checked )
            {
                envelope_params.set_zip3_out_res_file_mask( edtOutZip3Name.Text );
            }
            else
            {
                envelope_params.set_zip3_out_res_file_mask( "" );
            }

            // подпись
            if ( cbStep2Sig.Checked )
            {
                // A checked signature step with an empty mask is rejected here; the dialog stays
                // open, with the zip masks above already written into envelope_params.
                if ( edtOutUkepName.Text == "" )
                {
                  base_utils.ShowErrorMessage( "Укажите маску результирующего файла подписи!", "Ошибка ввода параметров..." );

                  return; //----------->
                }

                envelope_params.set_sign_out_res_file_mask( edtOutUkepName.Text );
                RCCryptoContact contact1_tmp = null;
                RCCryptoContact contact2_tmp = null;

                RCCryptoContact contact3_tmp = null;
                lock ( TrGlobal.f_data_global_locker )
                {
                    // Each combo text is resolved back to a contact by alias; a null result means
                    // that signer slot is simply not set below.
                    contact1_tmp = TrGlobal.f_data_global.get_crypto_contact_by_alias( cmbUkep1.Text );
                    contact2_tmp = TrGlobal.f_data_global.get_crypto_contact_by_alias( cmbUkep2.Text );

                    contact3_tmp = TrGlobal.f_data_global.get_crypto_contact_by_alias( cmbUkep3.Text );
                }

                // Clearing first drops codes from earlier edits, then slots are filled from 3 down
                // to 1; a slot whose contact was not found stays unset.
                envelope_params.clear_sign_cert_list();
                if (contact3_tmp != null)
                {
                    envelope_params.set_sign_cert(3, contact3_tmp.get_strcode());
                }                
                if ( contact2_tmp != null )
                {
                    envelope_params.set_sign_cert( 2, contact2_tmp.get_strcode() );
                }
                if ( contact1_tmp != null )
                {
                    envelope_params.set_sign_cert( 1, contact1_tmp.get_strcode() );
                }
            }
            else
            {
                envelope_params.set_sign_out_res_file_mask("");
            }

            // шифрование
            if ( cbStep4Enc.Checked )
            {
                if ( edtOutEncName.Text == "" )
                {
                    base_utils.ShowErrorMessage( "Укажите маску результирующего файла шифрования!", "Ошибка ввода параметров..." );

                    return; //----------->
                }

                envelope_params.set_enc_out_res_file_mask( edtOutEncName.Text );

                envelope_params.set_crypt_alg( cmbEncAlg.Text );

                RCCryptoContact sender_tmp = null;
                RCCryptoContact receiver_tmp = null;
                lock ( TrGlobal.f_data_global_locker )
                {
                    sender_tmp = TrGlobal.f_data_global.get_crypto_contact_by_alias( cmbEncSender.Text );
                    receiver_tmp = TrGlobal.f_data_global.get_crypto_contact_by_alias( cmbEncReceiver.Text );
                }

                // Unlike the signer slots, both encryption slots are always written, with an empty
                // code when the combo text matched no contact; that empty code then goes to
                // check_is_ok_filled at the end.
                envelope_params.clear_crypt_cert_list();
                if (sender_tmp != null)
                {
                    envelope_params.set_crypt_cert( 1, sender_tmp.get_strcode() );
                }
                else
                {
                    envelope_params.set_crypt_cert( 1, "" );
                }

                if (receiver_tmp != null)
                {
                    envelope_params.set_crypt_cert( 2, receiver_tmp.get_strcode() );
                }
                else
                {
                    envelope_params.set_crypt_cert( 2, "" );
                }
            }
            else
            {
                envelope_params.set_enc_out_res_file_mask( "" );
            }

            // Validation runs over the whole object after all setters, so its message can concern
            // any step; on failure the dialog stays open and the values already written remain.
            if ( !envelope_params.check_is_ok_filled( out msg_out ) )
            {
                base_utils.ShowErrorMessage( msg_out, "Ошибка ввода параметров..." );

                return; //----------->
            }

            // The caller sees OK only after the mask checks and check_is_ok_filled have all
            // passed.
            this.DialogResult = DialogResult.OK;
            this.Close();
        }

        private void btnCancel_Click( object sender, EventArgs e )
        {
            // Cancel does not restore envelope_params, so values written by an earlier rejected OK
            // click stay in it.
            this.DialogResult = DialogResult.Cancel;
            this.Close();
        }

        private void btnShowTip1_Click( object sender, EventArgs e )
        {
            this.show_info_text_message_out_res( false );
        }

        /// <summary>
        /// Builds the macro help for the result-name masks: a fixed part describing the date and
        /// time pattern, then each macro with its description from
        /// RCRuntimeStore.get_macr_description. The certificate-number macros CRT_NUM and
        /// CRT_NUM_ALW are appended only when allow_sign_cert_macroses is true.
        /// </summary>
        private void show_info_text_message_out_res( bool allow_sign_cert_macroses )
        {
            string tmp_str;
            string out_str;

            tmp_str =
                  "<yyyy MM dd hh mm ss> - подстановка текущего времени,\r\n" +
                  "  \"HH\" - Час в 24-часовом формате от 00 до 23\r\n" +
                  "   \"mm\" - Минуты, в диапазоне от 00 до 59\r\n" +
                  "   \"ss\"- Секунды, в диапазоне от 00 до 59\r\n" +
                  "   \"dd\" - День 01 - 31\r\n" +
                  "   \"MM\" - Месяц, в диапазоне от 01 до 12\r\n" +
                  "   \"yy\" - Год, в диапазоне от 00 до 99\r\n" +
                  "   \"yyyy\" - Год в виде четырехзначного числа\r\n";

            out_str = "Допустимы следующие макросы:\r\n" + tmp_str +
                      "<#.IRD> - " + RCRuntimeStore.get_macr_description( "<#.IRD>" ) + ",\r\n" +
                      "<GUID> - " + RCRuntimeStore.get_macr_description( "<GUID>" ) + ",\r\n" +
                      "<GUID_ST> - " + RCRuntimeStore.get_macr_description( "<GUID_ST>" ) + ",\r\n" +
                      "<SUB_DIR> - " + RCRuntimeStore.get_macr_description( "<SUB_DIR>" ) + ",\r\n" +
                      "<RES_NAME> - " + RCRuntimeStore.get_macr_description( "<RES_NAME>" ) + ",\r\n" +
                      "<RES_EXT> - " + RCRuntimeStore.get_macr_description( "<RES_EXT>" );

            if ( allow_sign_cert_macroses )
            {
                out_str += "\r\n" +
                           "<CRT_NUM> - " + RCRuntimeStore.get_macr_description( "<CRT_NUM>" ) + ",\r\n" +
                           "<CRT_NUM_ALW> - " + RCRuntimeStore.get_macr_description( "<CRT_NUM_ALW>" );
            }

            base_utils.ShowInfoMessage( out_str, "" );
        }

        private void btnShowTip2_Click( object sender, EventArgs e )
        {
            // The signature step is the only one whose help lists the certificate-number macros,
            // matching the _crt highlighter attached to its mask box.
            this.show_info_text_message_out_res( true );
        }

        private void btnShowTip3_Click( object sender, EventArgs e )
        {
            // The outer zip and encryption tips, like the inner zip tip, omit the
            // certificate-number macros.
            this.show_info_text_message_out_res( false );
        }

        private void btnShowTip4_Click( object sender, EventArgs e )
        {
            this.show_info_text_message_out_res( false );
        }
    }
}
