/*
 * Shows the extended SMEV settings as a fixed dialog and edits them in place. The constructor
 * stores the config object and the log flag, and the Load handler copies both into the controls.
 * Only the confirm button writes the control values back into fns_config and show_in_scan_events
 * before closing, so any other way of closing leaves them unchanged.
 */
namespace ixvobex
{
  using System;
  using System.Windows.Forms;

  public partial class CFromSmevExSettings : Form
  {
    public RCFnsConfig fns_config;

    public bool show_in_scan_events = false;

    /// <summary>
    /// The arguments are kept in fields because the controls are filled later, in the Load handler,
    /// not here.
    /// </summary>
    public CFromSmevExSettings(RCFnsConfig _fns_conf, bool show_scan_evts)
    {
      show_in_scan_events = show_scan_evts;
      fns_config = _fns_conf;

      InitializeComponent();
    } // CFromSmevExSettings

    private void BtnOk_Click(object sender, EventArgs e)
    {
      // Setting DialogResult to OK tells a modal caller that the edits were accepted. The
      // decimal-to-int casts are exact because the numeric boxes hold whole numbers.
      DialogResult = DialogResult.OK;

      show_in_scan_events = cbLogScanEvents.Checked;

      fns_config.ex_sett_6952_max_file_num = (int)edt6952MaxPortion.Value;
      fns_config.ex_sett_6952_optimize_bvs_bvd_zip = cbAdaptiveZip6952BvsBvd.Checked;
      fns_config.ex_sett_6952_optimize_other_es = cbAdaptiveZip6952Other.Checked;

      fns_config.ex_sett_ens403_max_file_num = (int)edtEns403MaxPortion.Value;
      fns_config.ex_sett_ens403_optimize_zip = cbAdaptiveZipEns403.Checked;

      fns_config.ex_sett_smev_in_scan_period_sec = (int)edtInSmevScanPeriod.Value;
      fns_config.ex_sett_smev_cba_scan_timeout_sec = (int)edtInScanTresholdSec.Value;
      fns_config.ex_sett_enable_memory_smev_cache = cbSmevMemoryDirCache.Checked;
      fns_config.ex_sett_smev_ack_analyze_depth_days = (int)edtInSmevScanDepth.Value;

      Close();
    } // BtnOk_Click

    private void CFromSmevExSettings_Load(object sender, EventArgs e)
    {
      cbLogScanEvents.Checked = show_in_scan_events;

      // NumericUpDown.Value throws if the value lies outside Minimum..Maximum, so the config must
      // stay within the designer ranges: 1000..20000 files, a 20..120 s period, a 15..600 s
      // timeout and 5..45 days.
      edt6952MaxPortion.Value = fns_config.ex_sett_6952_max_file_num;
      edtEns403MaxPortion.Value = fns_config.ex_sett_ens403_max_file_num;
      edtInSmevScanPeriod.Value = fns_config.ex_sett_smev_in_scan_period_sec;

      cbAdaptiveZip6952BvsBvd.Checked = fns_config.ex_sett_6952_optimize_bvs_bvd_zip;
      cbAdaptiveZip6952Other.Checked = fns_config.ex_sett_6952_optimize_other_es;
      cbAdaptiveZipEns403.Checked = fns_config.ex_sett_ens403_optimize_zip;

      edtInScanTresholdSec.Value = fns_config.ex_sett_smev_cba_scan_timeout_sec;

      cbSmevMemoryDirCache.Checked = fns_config.ex_sett_enable_memory_smev_cache;

      edtInSmevScanDepth.Value = fns_config.ex_sett_smev_ack_analyze_depth_days;
    } // CFromSmevExSettings_Load

    private void edtInSmevScanDepth_ValueChanged(object sender, EventArgs e)
    {

    } // edtInSmevScanDepth_ValueChanged
  } // public partial class CFromSmevExSettings
} // namespace ixvobex
