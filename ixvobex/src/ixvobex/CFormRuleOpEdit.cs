/*
 * Lets the user edit one operation of a rule and hands the result back to that operation. The
 * caller sets operation and whole_rule before showing the form. On Load the form wires text
 * handlers to the result boxes and passes itself to operation.init_controls. The public fill
 * methods and init_base_geometry lay out input rows, option check boxes and result boxes from
 * argument descriptors, and the get_ methods read the values back. On OK the form passes itself to
 * operation.save_from_controls and then check_par_values. The edtParamNN fields and ctrl_init_flag
 * are shared state that decide which control answers for each input position.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;


using epvv_workflow;

namespace ixvobex
{
    public partial class CFormRuleOpEdit : Form
    {
        /// <summary>
        /// Filled only by fill_input_agr_ctrl, which creates a RichTextBox over the combo at the
        /// same position. While a field is null, the combo at that position is the input; once it
        /// is set, get_input_arg_str and the cbParamNN handlers use the RichTextBox instead.
        /// </summary>
        private RichTextBox edtParam01 = null;
        private RichTextBox edtParam02 = null;
        private RichTextBox edtParam03 = null;
        private RichTextBox edtParam04 = null;
        private RichTextBox edtParam05 = null;
        private RichTextBox edtParam06 = null;
        private RichTextBox edtParam07 = null;

        /// <summary>
        /// Set by fill_input_agr_ctrl for OP_ARG_TYPE_P5_TASKS and OP_ARG_TYPE_P5_SUBJ arguments.
        /// cmb_param_selval_changed does nothing unless both are set.
        /// </summary>
        private ComboBox cmb_p5_task_list = null;
        private ComboBox cmb_p5_subj = null;

        /// <summary>
        /// Envelope settings for an OP_ARG_TYPE_P5_OUT_ENV argument. The settings button replaces
        /// this object with the dialog's result when the dialog returns OK. It is public so the
        /// caller can read it after the form closes.
        /// </summary>
        public RCEpvvOutEnvelopeParams epvv_envelope_params = null;

        /// <summary>
        /// The read-only box that shows the short summary of epvv_envelope_params.
        /// btnSetEpvvParams_Click rewrites its text after each confirmed edit.
        /// </summary>
        private RichTextBox epvv_envelope_params_rt = null;

        public bool was_ok;

        public int op_n_pos;

        /// <summary>
        /// Copied into edtTextName by init_base_geometry. It takes the note text back only when OK
        /// passes both save_from_controls and check_par_values.
        /// </summary>
        public String user_op_notes = "";

        /// <summary>
        /// Must be set before the form loads, because Load, init_base_geometry and the OK handler
        /// all call into it without a null check.
        /// </summary>
        public RCRuleOperationBase operation;

        /// <summary>
        /// Passed unchanged to save_from_controls and check_par_values, so the operation can be
        /// saved and validated against the rule it belongs to.
        /// </summary>
        public RCRule whole_rule;
        
        /// <summary>
        /// Stays true until Load has run init_controls. While it is true, SelectedIndexChanged
        /// events raised by filling the combos are ignored, so the subject text is not overwritten
        /// during setup.
        /// </summary>
        protected bool ctrl_init_flag= true;

        public CFormRuleOpEdit()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Returns the shared internal connection from TrGlobal. The OK handler treats a null
        /// connection as "not connected" and stops.
        /// </summary>
        public PsDb get_db_conn()
        {
            return TrGlobal.get_int_db_conn();
        }
        /// <summary>
        /// проверка по совокупности свойст того 
        /// что пойдет в Op_DelayL
        /// </summary>
        public bool check_delay_input_mask(int min_sec_delay, out string input_file_mask)
        {
            // Reads input 1 (empty if its control is hidden) and lets get_pred_mask split it into
            // a remaining mask, a delay in milliseconds and a flag. input_file_mask is passed by
            // ref, so the caller gets the string as get_pred_mask leaves it.
            input_file_mask = get_input_arg_str(1);// Mask
            bool   rt_flag_dummy = false;
            int    min_delay_in_msecs = 0;
            string inp_file_name_mask_dummy ;
            inp_file_name_mask_dummy = RCStrProcessor.get_pred_mask(
                                       ref input_file_mask, out min_delay_in_msecs, out rt_flag_dummy);
            // When the flag is set or the returned mask is not blank, the delay is not checked at
            // all.
            if( rt_flag_dummy || ( inp_file_name_mask_dummy.Trim() != "" ))
            { return true;
            }
            // The delay is compared in milliseconds. For example, min_sec_delay 5 gives a limit of
            // 5000: a parsed delay of 3000 returns false and 5000 returns true.
            if (min_delay_in_msecs < (min_sec_delay * 1000) )
            { return false; }
            return true; 
        }
        /// <summary>
        /// проверка по совокупности свойст того 
        /// что пойдет в Op_TransF как RT-источник
        /// </summary>
        public bool check_input_is_rt_file(out string input_file_mask)
        {
            // Parses input 1 the same way as check_delay_input_mask but returns only the flag. The
            // returned mask and delay are ignored.
            input_file_mask = get_input_arg_str(1);// Mask
            bool rt_flag_dummy = false;
            int  min_delay_in_msecs = 0;
            string inp_file_name_dummy;
            inp_file_name_dummy = RCStrProcessor.get_pred_mask(
                                  ref input_file_mask, out min_delay_in_msecs,out rt_flag_dummy);
            return rt_flag_dummy;
        }

        private void btnOk_Click(object sender, EventArgs e)
        {
            // Without a connection an error is shown and the form stays open with DialogResult
            // unchanged.
            PsDb conn = TrGlobal.get_int_db_conn();
            if (conn == null)
            {
                base_utils.ShowErrorMessage("Нет подключения к БД!", "");
                return;
            }

            // These defaults (not licensed, all bytes zero) are what save_from_controls receives
            // when the stored key or the LicensedTo value is empty.
            bool lic_OK = false;
            byte payload = 0;
            byte net_type = 0;
            byte max_dev = 0;
            RCAuthConfig local_key = new RCLocalDbConfig(conn).get_current_auth_config();
            // Decoding is tried only when both the encoded key and the LicensedTo value are
            // non-empty.
            if (local_key.EncodedKey != "" &&
                local_key.LicensedTo != "")
            {
                byte[] init_crc = null, local_crc = null;
                DateTime finish = DateTime.MinValue;
                // decode_key2 returns the key's checksum, an expiry time and three bytes. The
                // bytes are passed to save_from_controls even if the checks below fail.
                if (CRAuthModel.decode_key2(local_key.EncodedKey, out local_crc,
                                            out finish, out net_type, out max_dev, out payload))
                {
                    // The license counts as valid only if the CRC32 of LicensedTo matches the
                    // checksum in the key and the current local time is before the expiry.
                    CRAuthModel.my_crc32(local_key.LicensedTo, out init_crc);
                    if (CRAuthModel.compare_crc(init_crc, local_crc) &&
                        DateTime.Now < finish)
                    {
                        lic_OK = true;
                    }
                }
            }
            // Saving comes first and validation second. The form closes only if both succeed;
            // otherwise it stays open so the user can correct the values.
            if (operation.save_from_controls(this, whole_rule,
                                             lic_OK, net_type, max_dev, payload,
                                             conn))
            {
                if (operation.check_par_values(whole_rule))
                {
                    this.DialogResult = DialogResult.OK;
                    // The notes are copied only on success, so Cancel or a failed check leaves
                    // user_op_notes as it was.
                    this.user_op_notes = edtTextName.Text;
                    this.Close();
                }//if (operation.check_par_values(whole_rule))
            }// if(operation.save_from_controls(
        }

        /// <summary>
        /// обработчик кнопки отмена панели
        /// </summary>
        private void btnCancel_Click(object sender, EventArgs e)
        {
            // Closes without saving. The caller sees DialogResult.Cancel.
            this.DialogResult = DialogResult.Cancel;
            this.Close();
        }

        /// <summary>
        /// обновление показа панели опционального(вторым выходным) интерактивного 
        /// результата
        /// </summary>
        protected void update_cbResSecondaryCheck()
        {// показывается второй результат
            // The secondary result box is visible exactly when cbResSecondary is checked.
            // get_result_sec_arg_str relies on both conditions.
            if (cbResSecondary.Checked)
            {
                rtResultSecondary.Visible = true;
                return;
            }// убираем показ второго результата
            rtResultSecondary.Visible = false;
        }


        /// <summary>
        /// The result box gets one of two highlighting handlers, depending on
        /// is_result_epvv_in_mode_supported. The secondary result controls are hidden first, so
        /// they appear only if init_controls calls fill_result_secondary_panel.
        /// </summary>
        private void CFormRuleOpEdit_Load(Object sender, EventArgs e)
        {
            // главный результат и его обработка 
            if ( this.operation.is_result_epvv_in_mode_supported() ) 
            {
                this.rtResult.TextChanged += new
                                     EventHandler(CRSyntHighLite.res_text_input_changed_epvv_in);
            }
            else
            {
                this.rtResult.TextChanged += new
                                     EventHandler(CRSyntHighLite.res_text_input_changed);
            }
            // устанавливаем конфигурацию доп результата
            this.cbResSecondary.Visible = false;
            // Hidden before init_controls; fill_result_secondary_panel or the check box decides
            // later whether it is shown.
            this.rtResultSecondary.Visible = false;
            this.rtResultSecondary.TextChanged += new
                                 EventHandler(CRSyntHighLite.res_secondary_text_input_changed);
            
            // From here the operation configures the form, for example through init_base_geometry,
            // fill_input_agr_ctrl, fill_input_cb and the result panel methods.
            this.operation.init_controls(this);
            // Needed because setting Checked to a value it already has raises no CheckedChanged,
            // so the box visibility would otherwise not be synced.
            if (this.cbResSecondary.Visible)
            {
                this.update_cbResSecondaryCheck();
            }
            // From this point, selection changes in the parameter combos are handled by
            // cmb_param_selval_changed.
            this.ctrl_init_flag = false;
        }

        /// <summary>
        /// pos is 1 to 7. The method uses the runtime RichTextBox for that position if one exists,
        /// otherwise the combo. For example, with edtParam03 null and cbParam03 unchecked,
        /// cmbParam03 is hidden and the result is "".
        /// </summary>
        public string get_input_arg_str(int pos)
        {
            Control elem = null;
            if( pos == 1 )
            {   if(edtParam01 != null)
                { elem = edtParam01; }
                else { elem = cmbParam01; }
            }
            if (pos == 2)
            {
                if (edtParam02 != null)
                { elem = edtParam02; }
                else { elem = cmbParam02; }
            }
            if (pos == 3)
            {
                if (edtParam03 != null)
                { elem = edtParam03; }
                else { elem = cmbParam03; }
            }
            if (pos == 4)
            {
                if (edtParam04 != null)
                { elem = edtParam04; }
                else { elem = cmbParam04; }
            }
            if (pos == 5)
            {
                if (edtParam05 != null)
                { elem = edtParam05; }
                else { elem = cmbParam05; }
            }
            if (pos == 6)
            {
                if (edtParam06 != null)
                { elem = edtParam06; }
                else { elem = cmbParam06; }
            }
            if (pos == 7)
            {
                if (edtParam07 != null)
                { elem = edtParam07; }
                else { elem = cmbParam07; }
            }
            // A hidden control counts as an empty argument. This is how unchecked optional
            // parameters and hidden inputs read as "".
            if( !(elem.Visible) )
            {
                return "";
            }
            return elem.Text;
        }

        /// <summary>
        /// Returns "" when the result box is hidden; otherwise its text, which may still be empty.
        /// </summary>
        public string get_result_arg_str()
        {
            if( rtResult.Visible == false )
            {
                return "";
            }
            return rtResult.Text;
        }

        /// <summary>
        /// The secondary result counts only when its box is visible and the check box is checked;
        /// otherwise it is "".
        /// </summary>
        public string get_result_sec_arg_str()
        {
            if (rtResultSecondary.Visible == true && this.cbResSecondary.Checked == true )
            {
                return rtResultSecondary.Text;
            }
            return "";
        }


        /// <summary>
        /// Returns the check state set by fill_extra_params_panel or changed by the user.
        /// </summary>
        public bool get_flag_in_files_removed()
        {
            return cbRemoveInFiles.Checked;
        }


        public bool get_flag_block_process()
        {
            return cbBlockIfNoArgs.Checked;
        }

        /// <summary>
        /// initialize op panel
        /// </summary>
        public void init_base_geometry(int need_arg_count = 0)
        {
            //----- отображение исходя из количества входных и выходных аргументов
            int init_arg_count = operation.get_input_arg_count();
            // Resets the option check boxes, chooses the last shown input row and sizes the form
            // from it. A result panel is kept only when the operation has exactly one output.
            bool init_res_ok = (operation.get_output_arg_count() == 1);
            //-------
            int height_inp_row = 1;

            // All ten option check boxes start hidden, unchecked and without text. fill_input_cb
            // later reveals the ones the operation needs.
            cbPar01.Text = "";
            cbPar01.Checked = false;
            cbPar01.Text = "";
            cbPar01.Visible = false;

            cbPar02.Text = "";
            cbPar02.Checked = false;
            cbPar02.Text = "";
            cbPar02.Visible = false;

            cbPar03.Text = "";
            cbPar03.Checked = false;
            cbPar03.Text = "";
            cbPar03.Visible = false;

            cbPar04.Text = "";
            cbPar04.Checked = false;
            cbPar04.Text = "";
            cbPar04.Visible = false;

            cbPar05.Text = "";
            cbPar05.Checked = false;
            cbPar05.Text = "";
            cbPar05.Visible = false;

            cbPar06.Text = "";
            cbPar06.Checked = false;
            cbPar06.Text = "";
            cbPar06.Visible = false;

            cbPar07.Text = "";
            cbPar07.Checked = false;
            cbPar07.Text = "";
            cbPar07.Visible = false;

            cbPar08.Text = "";
            cbPar08.Checked = false;
            cbPar08.Text = "";
            cbPar08.Visible = false;

            cbPar09.Text = "";
            cbPar09.Checked = false;
            cbPar09.Text = "";
            cbPar09.Visible = false;

            cbPar10.Text = "";
            cbPar10.Checked = false;
            cbPar10.Text = "";
            cbPar10.Visible = false;
            //-----
            int need_arg_show = init_arg_count;
            // A positive need_arg_count replaces the operation's input count. For example, an
            // operation with 2 inputs laid out with need_arg_count 4 gets room for four rows.
            if (need_arg_count > 0)
            {
                need_arg_show = need_arg_count;
            }
            //----- отображение интерфейса входных аргументов
            if (need_arg_show > 0 ) 
            {
                // Every input combo and label is hidden here. fill_input_agr_ctrl makes visible
                // only the positions it fills.
                ComboBox next_ctrl = null;
                cmbParam01.Visible = false;
                cmbParam02.Visible = false;
                cmbParam03.Visible = false;
                cmbParam04.Visible = false;
                cmbParam05.Visible = false;
                cmbParam06.Visible = false;
                cmbParam07.Visible = false;
                //----- new 
                lbPar01.Visible = false;
                lbPar02.Visible = false;
                lbPar03.Visible = false;
                lbPar04.Visible = false;
                lbPar05.Visible = false;
                lbPar06.Visible = false;
                lbPar07.Visible = false;

                // The count must be between 1 and 7. next_ctrl is the combo of the last row, and
                // its bottom edge plus 5 sets the input height.
                if ( need_arg_show == 1 )
                { next_ctrl = cmbParam01; }
                if ( need_arg_show == 2 )
                { next_ctrl = cmbParam02; }
                if ( need_arg_show == 3 )
                { next_ctrl = cmbParam03; }
                if (need_arg_show == 4 )
                { next_ctrl = cmbParam04; }
                if ( need_arg_show == 5 )
                { next_ctrl = cmbParam05; }
                if ( need_arg_show == 6 )
                { next_ctrl = cmbParam06; }
                if ( need_arg_show == 7 )
                { next_ctrl = cmbParam07; }
                // For example, 3 inputs use cmbParam03 at Y 129 with height 21, giving 155.
                height_inp_row = next_ctrl.Location.Y + next_ctrl.Height + 5;
            }// теперь считаем где выходная панель
            // A fixed 260 pixels is added on top of the measured parts.
            int height_init_op_inp_panel = 260;

            // With any output count other than 1 the result panel is hidden, but its height is
            // still added below.
            if (!init_res_ok)
            {
                groupBox4.Visible = false;
            }
            // Continuing the example: 155 + 132 + 132 + 260 gives a form height of 679.
            int height_init_op_frame = height_inp_row + groupBox1.Height +
                                       groupBox4.Height + height_init_op_inp_panel;
            this.Height = height_init_op_frame;
            // Shows the caller's notes and the operation's name; the name box is read-only.
            edtTextName.Text = this.user_op_notes;
            edtFormalName.Text = operation.get_op_name();
        }

        public void fill_extra_params_panel()
        {
            // Each option takes its value from the operation. It is disabled when the operation
            // reports that flag as read-only, and enabled otherwise.
            cbRemoveInFiles.Checked = operation.get_flag_in_files_removed();
            if (operation.is_RO_flag_in_files_removed())
            {
                cbRemoveInFiles.Enabled = false;
            }
            else
            {
                cbRemoveInFiles.Enabled = true;
            }
            cbBlockIfNoArgs.Checked = operation.get_flag_may_block_process();
            if (operation.is_RO_flag_may_block_process())
            {
                cbBlockIfNoArgs.Enabled = false;
            }
            else
            {
                cbBlockIfNoArgs.Enabled = true;
            }
        }

        public void fill_result_panel( RCOpArgDescriptor res_descr )
        {
            // Shows the result row. The stored text is copied only when the descriptor reports it
            // as filled; otherwise the box keeps its current text.
            rtResult.Visible = true;
            lbRes.Visible = true;
            lbRes.Text = res_descr.arg_name;
            if ( res_descr.get_is_filled() )
            {
                this.rtResult.Text = res_descr.get_filled_text();
            }
            // обработка tool-tip
            if (res_descr.arg_info.Length != 0)
            {
                // A new ToolTip is created on each call. The delays are 5 s shown, 1 s before
                // showing and 0.5 s between controls.
                ToolTip toolTip_res = new ToolTip();
                toolTip_res.AutoPopDelay = 5000;
                toolTip_res.InitialDelay = 1000;
                toolTip_res.ReshowDelay = 500;
                toolTip_res.ShowAlways = true;
                toolTip_res.SetToolTip(this.rtResult, res_descr.arg_info);
            }
        }

        public void fill_result_secondary_panel(RCOpArgDescriptor res_descr)
        {
            // Making the check box visible here is what lets Load sync the secondary box
            // afterwards.
            cbResSecondary.Visible = true;
            cbResSecondary.Text = res_descr.arg_name;
            String init_text = "";
            if (res_descr.get_is_filled())
            {
                init_text = res_descr.get_filled_text();
            }
            // The check box is checked only when the stored text is not blank. Whitespace-only
            // text counts as empty and is cleared.
            if (init_text.Trim() != "")
            {
                this.rtResultSecondary.Text = init_text;
                this.cbResSecondary.Checked = true;
            }
            else
            {            
                this.rtResultSecondary.Text = "";
                this.cbResSecondary.Checked = false;
            }
            // обработка tool-tip
            if (res_descr.arg_info.Length != 0)
            {
                ToolTip toolTip_res = new ToolTip();
                toolTip_res.AutoPopDelay = 5000;
                toolTip_res.InitialDelay = 1000;
                toolTip_res.ReshowDelay = 500;
                toolTip_res.ShowAlways = true;
                toolTip_res.SetToolTip(this.rtResultSecondary, res_descr.arg_info);
            }
        }

        /// <summary>
        /// pos is 1 to 10 and picks cbPar01 to cbPar10. The check state is written into _val.
        /// </summary>
        public void get_input_cb( int pos, ref bool _val )
        {
            CheckBox elem = null;
            if ( pos == 1 )
            { elem = cbPar01; }
            if (pos == 2)
            { elem = cbPar02; }
            if ( pos == 3 )
            { elem = cbPar03; }
            if ( pos == 4 )
            { elem = cbPar04; }
            if ( pos == 5 )
            { elem = cbPar05; }
            if ( pos == 6 )
            { elem = cbPar06; }
            if ( pos == 7 )
            { elem = cbPar07; }
            if ( pos == 8 )
            { elem = cbPar08; }
            if ( pos == 9 )
            { elem = cbPar09; }
            if ( pos == 10 )
            { elem = cbPar10; }
            _val = elem.Checked;
        }

        /// <summary>
        /// Sets the text and check state of the option check box at pos (1 to 10) and shows it.
        /// </summary>
        public void fill_input_cb( int pos, string info_text, bool is_checked, bool left_align = false)
        {
            CheckBox elem = null;
            if (pos == 1)
            { elem = cbPar01; }
            if (pos == 2)
            { elem = cbPar02; }
            if (pos == 3)
            { elem = cbPar03; }
            if (pos == 4)
            { elem = cbPar04; }
            if (pos == 5)
            { elem = cbPar05; }
            if (pos == 6)
            { elem = cbPar06; }
            if (pos == 7)
            { elem = cbPar07; }
            if (pos == 8)
            { elem = cbPar08; }
            if (pos == 9)
            { elem = cbPar09; }
            if (pos == 10)
            { elem = cbPar10; }
            elem.Text = info_text;
            elem.Checked = is_checked;
            elem.Visible = true;
            //
            if (left_align)
            {
                // left_align moves the box to cbParam02's X (17) and keeps its Y. For example,
                // cbPar02 moves from (345,112) to (17,112).
                Point p = elem.Location;
                p.X = this.cbParam02.Location.X;
                elem.Location = p;
            }
        }

        /// <summary>
        /// Sets up input row pos (1 to 7) from a descriptor. The argument type chooses the form: a
        /// contact list for AB_SIGN and AB_CRYPT, task and subject combos for P5 types, a read-only
        /// envelope summary, a highlighted free-text box, or a combo of allowed or default numbers.
        /// </summary>
        public void fill_input_agr_ctrl(
            RCOpArgDescriptor arg_descr,
            int pos
            ,bool          optional_param    = false
            ,bool          allow_cpro        = false 
            ,bool          only_cpro         = false 
            ,List<String>  allowed_str_values = null 
            ,RCEpvvOutEnvelopeParams env_params = null )
        {// устанавливаем ctrl для входных параметров
            // complex_edit_inp_ctrl stays null unless a RichTextBox replaces the combo. The
            // tooltip and the optional-visibility code below check it.
            ComboBox edit_inp_ctrl = null;
            RichTextBox complex_edit_inp_ctrl = null;
            //
            Label descr_text = null;
            // Only positions 2 to 6 have an optional check box, so positions 1 and 7 are never
            // optional here.
            CheckBox tmp = null;
            if (pos == 1)
            {
                edit_inp_ctrl = cmbParam01;
                descr_text = lbPar01;
            }
            if (pos == 2)
            {                                
                edit_inp_ctrl = cmbParam02;
                descr_text = lbPar02;
                tmp = cbParam02;
            }
            if( pos == 3 )
            {
                edit_inp_ctrl = cmbParam03;
                descr_text = lbPar03;
                tmp = cbParam03;
            }
            if (pos == 4)
            {
                edit_inp_ctrl = cmbParam04;
                descr_text = lbPar04;
                tmp = cbParam04;
            }
            if (pos == 5)
            {
                edit_inp_ctrl = cmbParam05;
                descr_text = lbPar05;
                tmp = cbParam05;
            }
            if (pos == 6)
            {
                edit_inp_ctrl = cmbParam06;
                descr_text = lbPar06;
                tmp = cbParam06;
            }
            if (pos == 7)
            {
                edit_inp_ctrl = cmbParam07;
                descr_text = lbPar07;
            }
            //---------------------------------
            if (tmp != null & optional_param)
            {
                // The check box that switches an optional parameter on is shown only for optional
                // arguments.
                tmp.Visible = true;
                descr_text.Visible = true;
            }
            // The combo is shown first. Later branches may hide it again or put a RichTextBox in
            // its place.
            edit_inp_ctrl.Visible = true;
            descr_text.Visible = true;
            descr_text.Text = arg_descr.arg_name;
            //
            bool what_fill = false;
            // what_fill becomes true when a branch has already put the text into a control, so the
            // final copy at the end does not overwrite it.
            if ( arg_descr.arg_type == RCOpArgType.OP_ARG_TYPE_AB_SIGN ||
                 arg_descr.arg_type == RCOpArgType.OP_ARG_TYPE_AB_CRYPT )
            {
                edit_inp_ctrl.Items.Clear();
                //
                List<String> contcodes = new List<String>();
                String init_var = "";
                if ( arg_descr.get_is_filled()  )
                {
                    // The stored contact code is trimmed before it is compared and looked up.
                    init_var = arg_descr.get_filled_text().Trim();
                }
                // An optional contact parameter is shown and checked only when it has a stored,
                // non-blank code.
                if (tmp != null & optional_param)
                {
                    if (arg_descr.get_is_filled() == true &&
                        init_var != "")
                    {
                        edit_inp_ctrl.Visible = true;
                        tmp.Checked = true;
                    }
                    else
                    {
                        edit_inp_ctrl.Visible = false;
                        tmp.Checked = false;
                    }
                }
                // Reading the configuration lists and looking up contacts happen under the global
                // data lock.
                lock (TrGlobal.f_data_global_locker)
                {
                    RCWerbaConf[] werba_configs = null;
                    RCSignaConf[] signa_configs = null;
                    // With only_cpro set, neither of the two non-crypto configuration lists is
                    // read, and those contact lookups are skipped below.
                    if ( ! only_cpro )
                    {
                        TrGlobal.f_data_global.get_wconfs_list(out werba_configs);
                        TrGlobal.f_data_global.get_sconfs_list(out signa_configs);
                        //werba
                        for (int i = 0; i < werba_configs.Length; i++)
                        {
                            // The same configuration gives signing entries or encryption entries,
                            // depending on the argument type.
                            if (arg_descr.arg_type == RCOpArgType.OP_ARG_TYPE_AB_SIGN)
                            {
                                werba_configs[i].get_contats_for_sng_cmblist(contcodes, true);
                            }
                            else
                            {
                                werba_configs[i].get_contats_for_crypt_cmblist(contcodes, true);
                            }
                        }
                        for (int i = 0; i < signa_configs.Length; i++)
                        {
                            signa_configs[i].get_contats_for_cmblist(contcodes, true);
                        }
                    }
                    //
                    if ( allow_cpro )
                    {
                        // Crypto contacts are added only when allow_cpro is set; they are always
                        // added after the other lists.
                        RCCryptoConf[]  c_p_configs;
                        TrGlobal.f_data_global.get_crypto_confs_list(out c_p_configs);
                        for (int i = 0; i < c_p_configs.Length; i++)
                        {
                            c_p_configs[i].get_contats_for_cmblist(contcodes, true);
                        }
                    }//
                    if (init_var != "")
                    {
                        // All three lookups run, but the first non-null match (checked in this
                        // order) decides. If that contact's configuration is missing, no text is
                        // set and the raw code is written later.
                        RCWerbaContact wc = TrGlobal.f_data_global.get_wcontact_by_strcode(init_var);
                        RCSignaContact sc = TrGlobal.f_data_global.get_scontact_by_strcode(init_var);
                        RCCryptoContact cc = TrGlobal.f_data_global.get_crypto_contact_by_strcode(init_var); ;
                        if (wc != null && !only_cpro)
                        {
                            RCWerbaConf wconf = TrGlobal.f_data_global.get_wconf_by_id(wc.get_parent_conf_id());
                            if (wconf != null)
                            {
                                // The two flags tell get_alias whether this argument is for
                                // encryption or for signing.
                                String text = wc.get_alias( wconf.get_name(),
                                                            arg_descr.arg_type == RCOpArgType.OP_ARG_TYPE_AB_CRYPT, arg_descr.arg_type == RCOpArgType.OP_ARG_TYPE_AB_SIGN );
                                edit_inp_ctrl.Text = text;
                                what_fill = true;
                            }
                        }
                        else if (sc != null && !only_cpro)
                        {

                            RCSignaConf sconf = TrGlobal.f_data_global.get_sconf_by_id(sc.get_parent_conf_id());
                            if (sconf != null)
                            {
                                String text = sc.get_alias(sconf.get_name());
                                edit_inp_ctrl.Text = text;
                                what_fill = true;
                            }
                        }
                        else if (cc != null)
                        {
                            RCCryptoConf cconf = TrGlobal.f_data_global.get_crypto_conf_by_id(cc.get_parent_conf_id());
                            if (cconf != null)
                            {
                                String text = cc.get_alias(cconf.get_name(), true);
                                edit_inp_ctrl.Text = text;
                                what_fill = true;
                            }
                        }
                    }//if (init_var != "")
                }//lock(TrGlobal.f_data_global_locker)
                //-----------------
                for (int i = 0; i < contcodes.Count; i++)
                {
                    // Items are added after the text has been set, and the list is built from
                    // every included configuration.
                    edit_inp_ctrl.Items.Add(contcodes[i]);
                }
                // Typed text is completed from the list items only.
                edit_inp_ctrl.AutoCompleteMode = AutoCompleteMode.SuggestAppend;
                edit_inp_ctrl.AutoCompleteSource = AutoCompleteSource.ListItems;
            }
            else
            {
                if (arg_descr.arg_type == RCOpArgType.OP_ARG_TYPE_P5_SUBJ ||
                    arg_descr.arg_type == RCOpArgType.OP_ARG_TYPE_P5_TASKS)
                {
                    List<String> task_codes = new List<String>();
                    List<String> task_names = new List<String>();
                    edit_inp_ctrl.Items.Clear();
                    // заполняем список групп задач
                    if (arg_descr.arg_type == RCOpArgType.OP_ARG_TYPE_P5_TASKS)
                    {
                        // If the task table is null the list stays empty and no error is raised.
                        if (TrGlobal.p5_task_table != null)
                        {
                            TrGlobal.p5_task_table.get_tasks_sorted(task_codes, task_names);
                            for (int i = 0; i < task_codes.Count; i++)
                            {
                                // Each entry has the form "[code] name", for example "[12]
                                // Report". cmb_param_selval_changed depends on this "] "
                                // separator.
                                String full_name = "[" + task_codes[i] + "] " + task_names[i];
                                edit_inp_ctrl.Items.Add(full_name);
                            }
                        }
                        //----
                        edit_inp_ctrl.AutoCompleteMode = AutoCompleteMode.SuggestAppend;
                        edit_inp_ctrl.AutoCompleteSource = AutoCompleteSource.ListItems;
                    }
                    //-----
                    if (arg_descr.arg_type == RCOpArgType.OP_ARG_TYPE_P5_TASKS)
                    { cmb_p5_task_list = edit_inp_ctrl; }
                    if (arg_descr.arg_type == RCOpArgType.OP_ARG_TYPE_P5_SUBJ)
                    { cmb_p5_subj = edit_inp_ctrl; }
                }
                else if( arg_descr.arg_type == RCOpArgType.OP_ARG_TYPE_P5_OUT_ENV &&
                         env_params != null )
                {
                    // A read-only box replaces the combo. Its text comes from env_params, so it is
                    // changed only through the settings button.
                    complex_edit_inp_ctrl = new RichTextBox();
                    complex_edit_inp_ctrl.Location = edit_inp_ctrl.Location;
                    // The name follows the edtParamNN pattern with two digits, for example
                    // edtParam03 for pos 3.
                    complex_edit_inp_ctrl.Name = "edtParam" + pos.ToString("D2");
                    complex_edit_inp_ctrl.Size = edit_inp_ctrl.Size;
                    complex_edit_inp_ctrl.TabIndex = edit_inp_ctrl.TabIndex;
                    complex_edit_inp_ctrl.BorderStyle = BorderStyle.FixedSingle;
                    complex_edit_inp_ctrl.Multiline = false;
                    complex_edit_inp_ctrl.WordWrap = false;
                    complex_edit_inp_ctrl.DetectUrls = false;
                    complex_edit_inp_ctrl.ReadOnly = true;
                    groupBox2.Controls.Add(complex_edit_inp_ctrl);
                    complex_edit_inp_ctrl.Visible = true;
                    edit_inp_ctrl.Visible = false;
                    if (pos == 1)
                    { edtParam01 = complex_edit_inp_ctrl; }
                    if (pos == 2)
                    { edtParam02 = complex_edit_inp_ctrl; }
                    if (pos == 3)
                    { edtParam03 = complex_edit_inp_ctrl; }
                    if (pos == 4)
                    { edtParam04 = complex_edit_inp_ctrl; }
                    if (pos == 5)
                    { edtParam05 = complex_edit_inp_ctrl; }
                    if (pos == 6)
                    { edtParam06 = complex_edit_inp_ctrl; }
                    if (pos == 7)
                    { edtParam07 = complex_edit_inp_ctrl; }
                    //============
                    edit_inp_ctrl.AutoCompleteSource = AutoCompleteSource.None;
                    edit_inp_ctrl.AutoCompleteMode = AutoCompleteMode.None;
                    edit_inp_ctrl.Items.Clear();
                    complex_edit_inp_ctrl.Text = env_params.get_short_str_info();
                    if( pos == 3 )
                    {
                        // For position 3 only, the settings button is moved to Y 150 inside the
                        // group box.
                        btnSetEpvvParams.Location = new Point(btnSetEpvvParams.Location.X,
                                                              150);
                    }
                    btnSetEpvvParams.Visible = true;
                    // Both fields are needed by btnSetEpvvParams_Click, which shows an error if
                    // either is null.
                    this.epvv_envelope_params = env_params;
                    this.epvv_envelope_params_rt = complex_edit_inp_ctrl;
                    what_fill = true;
                }
                else if (arg_descr.arg_type != RCOpArgType.OP_ARG_TYPE_NUMBER &&
                         allowed_str_values == null                           )
                {// сложная форма для CRSyntHighLite.op_text_input_changed
                    // Every non-numeric argument without a fixed value list gets an editable
                    // single-line box with highlighting in place of the combo.
                    complex_edit_inp_ctrl = new RichTextBox();
                    complex_edit_inp_ctrl.Location = edit_inp_ctrl.Location;
                    complex_edit_inp_ctrl.Name     = "edtParam" + pos.ToString("D2");
                    complex_edit_inp_ctrl.Size     = edit_inp_ctrl.Size;
                    complex_edit_inp_ctrl.TabIndex = edit_inp_ctrl.TabIndex;
                    complex_edit_inp_ctrl.BorderStyle = BorderStyle.FixedSingle;
                    complex_edit_inp_ctrl.Multiline   = false;
                    complex_edit_inp_ctrl.WordWrap  = false;
                    complex_edit_inp_ctrl.DetectUrls = false;
                    complex_edit_inp_ctrl.TextChanged += new
                                         EventHandler(CRSyntHighLite.op_text_input_changed);

                    groupBox2.Controls.Add(complex_edit_inp_ctrl);
                    complex_edit_inp_ctrl.Visible = true;
                    edit_inp_ctrl.Visible = false;
                    if (pos == 1)
                    { edtParam01 = complex_edit_inp_ctrl;}
                    if (pos == 2)
                    { edtParam02 = complex_edit_inp_ctrl; }
                    if (pos == 3)
                    { edtParam03 = complex_edit_inp_ctrl; }
                    if (pos == 4)
                    { edtParam04 = complex_edit_inp_ctrl; }
                    if (pos == 5)
                    { edtParam05 = complex_edit_inp_ctrl; }
                    if (pos == 6)
                    { edtParam06 = complex_edit_inp_ctrl; }
                    if (pos == 7)
                    { edtParam07 = complex_edit_inp_ctrl; }
                    edit_inp_ctrl.AutoCompleteSource = AutoCompleteSource.None;
                    edit_inp_ctrl.AutoCompleteMode   = AutoCompleteMode.None;
                    edit_inp_ctrl.Items.Clear();
                    // The stored text is copied here whether or not the descriptor reports it as
                    // filled.
                    complex_edit_inp_ctrl.Text = arg_descr.get_filled_text(); 
                    // At position 1, text containing <PROG_DATA> hides both the box and its label,
                    // so get_input_arg_str(1) returns "" for it.
                    if ( arg_descr.get_filled_text().Contains("<PROG_DATA>") )
                    {
                      if( pos == 1 )
                      {
                        complex_edit_inp_ctrl.Visible = false;
                        complex_edit_inp_ctrl.ReadOnly = true;
                        descr_text.Visible = false;
                      }
                    }
                    //
                    what_fill = true;
                    //
               }
               else
               {// дефолтная установка контрола
                    // Without a list of allowed values, a numeric argument offers 1, 5, 10, 100
                    // and 1000. The user can still type another value.
                    edit_inp_ctrl.Items.Clear();
                    if (allowed_str_values != null)
                    {
                        for (int i = 0; i < allowed_str_values.Count; i++)
                        { edit_inp_ctrl.Items.Add(allowed_str_values[i]); }
                    }
                    else
                    {
                        edit_inp_ctrl.Items.Add("1");
                        edit_inp_ctrl.Items.Add("5");
                        edit_inp_ctrl.Items.Add("10");
                        edit_inp_ctrl.Items.Add("100");
                        edit_inp_ctrl.Items.Add("1000");
                    }
                    edit_inp_ctrl.AutoCompleteMode = AutoCompleteMode.SuggestAppend;
                    edit_inp_ctrl.AutoCompleteSource = AutoCompleteSource.ListItems;
                }
                // For an optional RichTextBox row, the box is shown and checked only when it has
                // stored, non-empty text.
                if (complex_edit_inp_ctrl != null & tmp != null & optional_param)
                {
                    // если он есть, то заполняем его и делаем выбор видимости
                    if (arg_descr.get_is_filled() == true && 
                        arg_descr.get_filled_text() != "")
                    {
                        complex_edit_inp_ctrl.Visible = true;
                        tmp.Checked = true;
                    }
                    else
                    {
                        complex_edit_inp_ctrl.Visible = false;
                        tmp.Checked = false;
                    }
                }
                else if( tmp != null & optional_param )
                { // если он есть, то заполняем его и делаем выбор видимости
                  // The same rule applies to an optional combo row: no stored text means the combo
                  // is hidden and unchecked.
                  if (arg_descr.get_is_filled() == true && 
                      arg_descr.get_filled_text() != "")
                  {
                      edit_inp_ctrl.Visible = true;
                      tmp.Checked = true;
                  }
                  else
                  {
                      edit_inp_ctrl.Visible = false;
                      tmp.Checked = false;
                  }
                }
            }
             // обработка tool-tip
            if ( arg_descr.arg_info.Length != 0 )
            {
                // The tooltip goes on whichever control is in use: the RichTextBox if one replaced
                // the combo, otherwise the combo.
                ToolTip toolTip_res = new ToolTip();
                toolTip_res.AutoPopDelay  = 5000;
                toolTip_res.InitialDelay  = 1000;
                toolTip_res.ReshowDelay   = 500;
                toolTip_res.ShowAlways    = true;
                if (complex_edit_inp_ctrl != null)
                {
                    toolTip_res.SetToolTip(complex_edit_inp_ctrl, arg_descr.arg_info);
                }
                else
                {
                    toolTip_res.SetToolTip(edit_inp_ctrl, arg_descr.arg_info);
                }
            }
            // Without stored text the combo is cleared. With stored text it is copied into the
            // combo only if no branch has set it already.
            if ( arg_descr.get_is_filled() )
            {
                if (!what_fill)
                { edit_inp_ctrl.Text = arg_descr.get_filled_text(); };
            }
            else
            {
                edit_inp_ctrl.Text = "";
            }
        }

        private void cbParam02_CheckStateChanged(object sender, EventArgs e)
        {
        }

        private void cbParam03_CheckStateChanged(object sender, EventArgs e)
        {
        }
        private void cbParam04_CheckStateChanged(object sender, EventArgs e)
        {
        }
        private void cbParam05_CheckStateChanged(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Shows or hides whichever control position 2 uses. A hidden one reads as "" in
        /// get_input_arg_str.
        /// </summary>
        private void cbParam02_CheckedChanged(object sender, EventArgs e)
        {
            Control ctrl = null;
            if (edtParam02 != null)
            {
                ctrl = edtParam02;
            }
            else
            {
                ctrl = cmbParam02;
            }
            if (cbParam02.Checked)
            {
                ctrl.Visible = true;
            }
            else
            {
                ctrl.Visible = false;
            }
        }

        /// <summary>
        /// Same show/hide rule for position 3.
        /// </summary>
        private void cbParam03_CheckedChanged(object sender, EventArgs e)
        {
            Control ctrl = null;
            if (edtParam03 != null)
            {
                ctrl = edtParam03;
            }
            else
            {
                ctrl = cmbParam03;
            }
            if (cbParam03.Checked)
            {
                ctrl.Visible = true;
            }
            else
            {
                ctrl.Visible = false;
            }
        }

        /// <summary>
        /// Same show/hide rule for position 4.
        /// </summary>
        private void cbParam04_CheckedChanged(object sender, EventArgs e)
        {
            Control ctrl = null;
            if (edtParam04 != null)
            {
                ctrl = edtParam04;
            }
            else
            {
                ctrl = cmbParam04;
            }
            if (cbParam04.Checked)
            {
                ctrl.Visible = true;
            }
            else
            {
                ctrl.Visible = false;
            }
        }

        /// <summary>
        /// Same show/hide rule for position 5.
        /// </summary>
        private void cbParam05_CheckedChanged(object sender, EventArgs e)
        {
            Control ctrl = null;
            if (edtParam05 != null)
            {
                ctrl = edtParam05;
            }
            else
            {
                ctrl = cmbParam05;
            }
            if (cbParam05.Checked)
            {
                ctrl.Visible = true;
            }
            else
            {
                ctrl.Visible = false;
            }
        }

        private void cbResSecondary_CheckedChanged(object sender, EventArgs e)
        {
            // Shows or hides the secondary result box to match the check box.
            update_cbResSecondaryCheck();
        }

        private void cmb_param_selval_changed(object sender, EventArgs e)
        {
            // Ignored until Load has run init_controls.
            if (this.ctrl_init_flag)
            {
                return;
            }
            // Nothing happens unless the sender is a combo and both P5 combos exist. Only a change
            // in the task combo is handled.
            ComboBox cb = sender as ComboBox;
            if( cb == null || 
                cmb_p5_subj == null || 
                cmb_p5_task_list == null )
            {
                return;
            }
            if (cb == this.cmb_p5_task_list)
            {
                // A cleared selection (-1) leaves the subject text as it is.
                if (this.cmb_p5_task_list.SelectedIndex == -1)
                {
                    return;
                }
                String task_info = this.cmb_p5_task_list.Items[cmb_p5_task_list.SelectedIndex].ToString();
                // The name part starts after "] ". For example, "[12] Report" has "] " at index 3,
                // so the subject becomes "Отправка на основе Report".
                int pos = task_info.IndexOf("] ");
                // pos > 0 also skips entries that begin with "] ", where no code comes before it.
                if (pos > 0)
                {
                    String txt = "Отправка на основе " + task_info.Substring(pos + 2);
                    this.cmb_p5_subj.Text = txt;
                }
            }

        }

        /// <summary>
        /// All seven combos route their selection changes to cmb_param_selval_changed, which
        /// filters by sender.
        /// </summary>
        private void cmbParam01_SelectedIndexChanged(object sender, EventArgs e)
        {
            this.cmb_param_selval_changed(sender, e);
        }

        private void cmbParam02_SelectedIndexChanged(object sender, EventArgs e)
        {
            this.cmb_param_selval_changed(sender, e);
        }

        private void cmbParam03_SelectedIndexChanged(object sender, EventArgs e)
        {
            this.cmb_param_selval_changed(sender, e);
        }

        private void cmbParam04_SelectedIndexChanged(object sender, EventArgs e)
        {
            this.cmb_param_selval_changed(sender, e);
        }

        private void cmbParam05_SelectedIndexChanged(object sender, EventArgs e)
        {
            this.cmb_param_selval_changed(sender, e);
        }

        private void cmbParam06_SelectedIndexChanged(object sender, EventArgs e)
        {
            this.cmb_param_selval_changed(sender, e);
        }

        private void cmbParam07_SelectedIndexChanged(object sender, EventArgs e)
        {
            this.cmb_param_selval_changed(sender, e);
        }

        /// <summary>
        /// Same show/hide rule for position 6.
        /// </summary>
        private void cbParam06_CheckedChanged(object sender, EventArgs e)
        {
            Control ctrl = null;
            if (edtParam06 != null)
            {
                ctrl = edtParam06;
            }
            else
            {
                ctrl = cmbParam06;
            }
            if (cbParam06.Checked)
            {
                ctrl.Visible = true;
            }
            else
            {
                ctrl.Visible = false;
            }
        }

        private void btnSetEpvvParams_Click(object sender, EventArgs e)
        {
            // Works only after fill_input_agr_ctrl has set up an envelope argument.
            if (this.epvv_envelope_params == null || 
                this.epvv_envelope_params_rt == null)
            {
                base_utils.ShowErrorMessage("Внутренняя ошибка!", "");
                return;
            }
            // The dialog edits a new copy built from the current settings, so Cancel leaves
            // epvv_envelope_params unchanged.
            CFormRuleVPBROut foutparams = 
                   new CFormRuleVPBROut(new RCEpvvOutEnvelopeParams(
                                                 this.epvv_envelope_params) );
            if (foutparams.ShowDialog() == DialogResult.OK)
            {
                // On OK the dialog's settings replace the stored ones and the read-only summary is
                // rewritten.
                this.epvv_envelope_params = foutparams.envelope_params;
                this.epvv_envelope_params_rt.Text = epvv_envelope_params.get_short_str_info();
            }
        }
    }
}
