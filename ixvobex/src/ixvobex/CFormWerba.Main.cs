using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace ixvobex
{
    /// <summary>
    /// Settings window: constructor, Load handler and the state the other parts share.
    /// </summary>
    internal partial class CFormWerba : Form
    {
        /// <summary>
        /// Id of the SKZI configuration highlighted in WerbaList; -1 means none.
        /// </summary>
        protected long curr_wconf_selected = -1;
        /// <summary>
        /// 1 once the WerbaList columns have been built.
        /// </summary>
        protected int wconf_col_index = 0;
        /// <summary>
        /// Set while reload_all_werba highlights the selected row.
        /// </summary>
        protected bool internal_reload = false;
        /// <summary>
        /// Set while controls are filled from code, so change handlers ignore those changes.
        /// </summary>
        protected bool gui_update_flag = false;
        protected bool cbd_program_change = false;
        /// <summary>
        /// Closing without checking or saving anything (after an import).
        /// </summary>
        protected bool silent_close = false;

        protected RPsDbConfig dbc = null;
        protected RCSmtpNoterConfig nc = null;
        protected RCFileRecovererConfig frc = null;
        protected FnsDocPb1 fns_pb_settings = new FnsDocPb1();
        protected List<RCFormTagCalendarInfo> tmp_cal_infos = new List<RCFormTagCalendarInfo>();

        protected string es_outgoing_4512_esvt = "";
        protected string es_outgoing_4512_ekvt = "";
        protected string es_outgoing_4512_eskr = "";
        protected string es_outgoing_4512_ekkr = "";

        /// <summary>
        /// Feature bytes and licensee of the licence key; they stay 0 and "" unless the key passes
        /// its check.
        /// </summary>
        protected byte auth_key_func = 0;
        protected byte auth_key_func2 = 0;
        protected byte auth_key_func3 = 0;
        protected string auth_licensed_to = "";

        public CFormWerba()
        {
            InitializeComponent();
        }

        private void CFormWerba_Load(object sender, EventArgs e)
        {
            gui_update_flag = true;

            fdata = TrGlobal.f_data_global;
            db_conn = TrGlobal.get_int_db_conn();

            // Database page
            dbc = TrGlobal.global_options.get_current_db_config();
            cmb_ip_str.Text = dbc.ip_str;
            cmb_db_str.Text = dbc.db_str;
            cmb_encoding_str.Text = dbc.encoding_str;
            cmb_user_str.Text = dbc.user_str;
            edt_pwd_str.Text = dbc.pwd_str;
            cmb_ssl_mode.SelectedIndex = 0;
            for (int i = 1; i < cmb_ssl_mode.Items.Count; i++)
            {
                if (cmb_ssl_mode.Items[i].ToString() == dbc.ssl_str)
                    cmb_ssl_mode.SelectedIndex = i;
            }
            update_serv_db_prop();

            // Without a database, or before the shared data has been read from it, only the
            // connection page is offered; with db_conn null the closing handler saves nothing
            // else.
            if (db_conn == null || fdata.not_loaded())
            {
                db_conn = null;
                treeMainSettings.Nodes.Add(tabPageDb.Name, tabPageDb.Text);
                tabMainSettings.SelectedTab = tabPageDb;
                gui_update_flag = false;
                return;
            }

            RCLocalDbConfig ldb = new RCLocalDbConfig(db_conn);
            RCUserPermissions ud = TrGlobal.get_user_data();

            RCAuthConfig auth_cfg = ldb.get_current_auth_config();
            if (auth_cfg != null && auth_cfg.EncodedKey != "" && auth_cfg.LicensedTo != "")
            {
                byte[] code_crc = null;
                byte[] user_name_crc = null;
                DateTime d_valid_to = DateTime.MinValue;
                byte features1 = 0;
                byte features2 = 0;
                byte features3 = 0;
                if (CRAuthModel.decode_key2(auth_cfg.EncodedKey, out code_crc, out d_valid_to, out features1, out features2, out features3))
                {
                    CRAuthModel.my_crc32(auth_cfg.LicensedTo, out user_name_crc);
                    if (CRAuthModel.compare_crc(user_name_crc, code_crc) && DateTime.Now < d_valid_to)
                    {
                        auth_key_func = features1;
                        auth_key_func2 = features2;
                        auth_key_func3 = features3;
                        auth_licensed_to = auth_cfg.LicensedTo;
                    }
                }
            }

            reload_all_werba();
            reload_p5_tr_settings();
            if (ud.is_pif_avail())
            {
                reload_all_pifs();
                reload_pif_sender_conf(ldb.get_current_pif_send_config());
            }
            reload_tags_section();
            if (ud.is_311_avail() || ud.is_440_avail())
                reload_fns_config(ldb.get_current_fns311440_config(), ldb.get_current_smev_311_config());
            reload_sfr_2207_config(ldb.get_current_sfr2207_config());
            if (ud.is_4512base_avail())
                reload_fns4512_config(ldb.get_current_fns4512_config());
            if (ud.is_1459_avail())
                reload_1459_config(ldb.get_current_fts1459_config());
            if (ud.is_4936_avail())
                reload_4936_config(ldb.get_current_4936_config());
            reload_vbk181_config(ldb.get_current_vbk181_config());
            if (ud.is_kyc_avail())
                reload_kyc_config(ldb.get_current_kyc_config());
            if (ud.is_5930_avail())
                reload_5930_config(ldb.get_current_5930_config());
            if (ud.is_azv_avail())
                reload_azv_config(ldb.get_current_azv_config());

            // Log page
            string err_str = "";
            bool is_trace_on = false;
            int day_depth = load_serv_log_day_depth(out err_str, out is_trace_on);
            if (err_str != "")
                base_utils.ShowErrorMessage(err_str, "");
            // Depth 0 means the service is not installed here, so its log settings cannot be
            // changed.
            cmbLogDayDepth.Enabled = (day_depth > 0);
            cbLogModeTrace.Enabled = (day_depth > 0);
            cmbLogDayDepth.SelectedIndex = cmbLogDayDepth.Items.IndexOf(day_depth.ToString());
            cbLogModeTrace.Checked = is_trace_on;
            edtEventsListLimit.Value = TrGlobal.global_options.get_evt_filter1().get_evt_row_limit();

            nc = ldb.get_current_smtp_noter_config();
            load_nc_to_ctrls();
            frc = ldb.get_current_frecoverer_config();
            load_frc_to_ctrls();
            load_printer_page();

            // Settings tree: one node per page, matched to the page by its text. Pages of streams
            // the user has no access to are left out, as the closing handler does not save them.
            List<TabPage> hidden = new List<TabPage>();
            if (!ud.is_pif_avail()) hidden.Add(tabPifSettings);
            if (!ud.is_311_avail() && !ud.is_440_avail()) { hidden.Add(tab311440Settings); hidden.Add(tabSmevSettings); }
            if (!ud.is_4512base_avail()) hidden.Add(tab4512);
            if (!ud.is_1459_avail()) hidden.Add(tab1459);
            if (!ud.is_4936_avail()) hidden.Add(tabPage4936);
            if (!ud.is_kyc_avail()) hidden.Add(tabPageKyc);
            if (!ud.is_5930_avail()) hidden.Add(tabPage5930S);
            if (!ud.is_azv_avail()) hidden.Add(tabPageAZVSett);
            foreach (TabPage tp in tabMainSettings.TabPages)
            {
                if (!hidden.Contains(tp))
                    treeMainSettings.Nodes.Add(tp.Name, tp.Text);
            }
            tabMainSettings.SelectedTab = tabPageDb;

            gui_update_flag = false;
        }

        /// <summary>
        /// The pictures of the image lists come from the form's resx (CFormWerba.resx,
        /// CFormListBefore.resx). When they are not there, the list gets blank pictures up to
        /// count, so that the designer code naming them by index still runs.
        /// </summary>
        internal static void add_blank_images(ImageList il, int count)
        {
            while (il.Images.Count < count)
                il.Images.Add(new System.Drawing.Bitmap(il.ImageSize.Width, il.ImageSize.Height));
        }

        /// <summary>
        /// Stores the event list row limit in the main events filter. Returns true when it changed,
        /// so that the options are written to disk.
        /// </summary>
        protected bool update_evt_row_limit_settings()
        {
            RCFilter flt = TrGlobal.global_options.get_evt_filter1();
            int new_limit = (int)edtEventsListLimit.Value;
            if (flt.get_evt_row_limit() == new_limit)
                return false;
            flt.set_evt_row_limit(new_limit);
            TrGlobal.global_options.set_new_evt_filter1(flt);
            return true;
        }
    }
}
